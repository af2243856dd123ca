using System;
using System.IO;

namespace NpcGenDataEditor;

/// <summary>Writes files atomically with defensive file-system handling.</summary>
internal static class NpcGenAtomicIO
{
	/// <summary>
	/// Writes to a temporary file first and replaces the destination only after the stream has
	/// been flushed and closed, avoiding visible partial data.
	/// </summary>
	public static void WriteAtomically(string path, Action<BinaryWriter> write)
	{
		if (string.IsNullOrWhiteSpace(path))
			throw new ArgumentException("Path is required.", nameof(path));
		if (write == null)
			throw new ArgumentNullException(nameof(write));

		string? directory = Path.GetDirectoryName(path);
		if (string.IsNullOrEmpty(directory))
			directory = Environment.CurrentDirectory;
		Directory.CreateDirectory(directory);

		// The temporary file sits in the destination's directory so the replace or move stays on
		// one volume; the unique suffix keeps concurrent saves apart.
		string temporary = Path.Combine(directory, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			// CreateNew fails rather than overwrite an existing file with the same name.
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			using (var writer = new BinaryWriter(stream))
			{
				write(writer);
				writer.Flush();
				// Flushing to disk before the swap means the replaced target never points at
				// unwritten data.
				stream.Flush(flushToDisk: true);
			}

			if (File.Exists(path))
				File.Replace(temporary, path, null, ignoreMetadataErrors: true);
			else
				File.Move(temporary, path);
		}
		catch
		{
			// Cleanup failures are swallowed so the original exception is the one rethrown.
			try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
			throw;
		}
	}
}
