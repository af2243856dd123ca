/*
 * Serializes the document to bytes in the constructor, on the caller's thread, so later edits do
 * not change what WriteAsync writes. WriteAsync then writes those bytes atomically on a
 * thread-pool thread. IsSamePath compares full paths, ignoring case.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace NpcGenDataEditor;

/// <summary>Captures a document snapshot before asynchronous file I/O starts.</summary>
internal sealed class NpcgenDocumentSave
{
	private readonly string path;
	internal byte[] Bytes { get; }

	internal NpcgenDocumentSave(NpcGen document, string path, int version)
	{
		this.path = path;
		Bytes = document.WriteNpcgenToBytes(version);
	}

	internal Task WriteAsync()
	{
		return Task.Run(() => NpcGenAtomicIO.WriteAtomically(path, writer => writer.Write(Bytes)));
	}

	internal static bool IsSamePath(string first, string second)
	{
		return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
	}
}
