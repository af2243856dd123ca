/*
 * Checks a downloaded MCP package against this editor build and unpacks it only after every byte
 * is verified. PackageManifest is read from JSON, and Validate checks build identity, size limits,
 * paths, duplicates and required files. ExtractVerified then checks the archive's length and
 * SHA-256, matches each ZIP entry to a manifest file by exact path and size, copies it with
 * CopyBounded and hashes the written file. ExtractVerified relies on Validate for the limits and
 * required files and re-checks only paths and entry contents. Hashing produces the lowercase hex
 * strings that IsHash accepts, and Compatibility derives the build hash from two files.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRISAREN.Ai.Installation
{
    /// <summary>
    /// Validate enforces that each Sha256 is 64 lowercase hex digits and each Size lies between 0
    /// and MaxUnpackedBytes.
    /// </summary>
    public sealed class PackageFile { [JsonProperty("path")]public string Path{get;set;}=""; [JsonProperty("size")]public long Size{get;set;} [JsonProperty("sha256")]public string Sha256{get;set;}=""; }
    public sealed class PackageManifest
    {
        [JsonProperty("schemaVersion")]public int SchemaVersion{get;set;} [JsonProperty("compatibilityHash")]public string CompatibilityHash{get;set;}=""; [JsonProperty("editorVersion")]public string EditorVersion{get;set;}=""; [JsonProperty("architecture")]public string Architecture{get;set;}=""; [JsonProperty("archiveSha256")]public string ArchiveSha256{get;set;}=""; [JsonProperty("archiveBytes")]public long ArchiveBytes{get;set;} [JsonProperty("unpackedBytes")]public long UnpackedBytes{get;set;} [JsonProperty("files")]public List<PackageFile> Files{get;set;}=new List<PackageFile>();
        /// <summary>
        /// Archive limit of 64 MiB and unpacked limit of 192 MiB; a single file may also be at most
        /// the unpacked limit.
        /// </summary>
        public const long MaxArchiveBytes = 64L*1024L*1024L;
        public const long MaxUnpackedBytes = 192L*1024L*1024L;
        public void Validate(string compatibility, string version)
        {
            // Exact, case-sensitive match of schema 1, win-x86, the compatibility hash and the
            // editor version. The passed compatibility value must itself be well-formed, so a
            // malformed expected value fails even when it equals the manifest's.
            if(SchemaVersion!=1||Architecture!="win-x86"||CompatibilityHash!=compatibility||EditorVersion!=version||!IsHash(compatibility)||!IsHash(ArchiveSha256))throw new InvalidDataException("The PRISAREN MCP package does not match this editor build.");
            // Requires between 1 and 512 files, plus positive declared archive and unpacked sizes
            // within the limits.
            if(ArchiveBytes<=0||ArchiveBytes>MaxArchiveBytes||UnpackedBytes<=0||UnpackedBytes>MaxUnpackedBytes||Files==null||Files.Count==0||Files.Count>512)throw new InvalidDataException("The PRISAREN MCP package exceeds its size limits.");
            // Paths are deduplicated ignoring case, so runtime/a.dll and runtime/A.dll collide as
            // they would on a case-insensitive file system.
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
            // checked makes an overflowing sum throw OverflowException instead of wrapping.
            // ValidatePath runs first, so a null path gets the unsafe-path error.
            foreach(var f in Files){if(f==null)throw new InvalidDataException("Invalid package file entry.");ValidatePath(f.Path);if(!seen.Add(f.Path)||!IsHash(f.Sha256)||f.Size<0||f.Size>MaxUnpackedBytes)throw new InvalidDataException("Invalid or duplicate package file.");total=checked(total+f.Size);}
            // The declared total must equal the sum of file sizes exactly, and the four named
            // files must be present.
            if(total!=UnpackedBytes||!seen.Contains("runtime/PRISAREN.Mcp.dll")||!seen.Contains("runtime/PRISAREN.Mcp.Query.dll")||!seen.Contains("runtime/ModelContextProtocol.Core.dll")||!seen.Contains("skills/prisaren-mcp/SKILL.md"))throw new InvalidDataException("The PRISAREN MCP package is incomplete.");
            // The contracts and installer assemblies belong to the editor; a package may not replace them.
            if(seen.Contains("runtime/PRISAREN.Mcp.Abstractions.dll")||seen.Contains("runtime/PRISAREN.Ai.Installation.dll"))throw new InvalidDataException("The package may not replace the editor's shared contracts or installer.");
        }
        /// <summary>
        /// Only lowercase hex is accepted, matching Hashing's output; \A and \z also reject a
        /// trailing newline that $ would allow.
        /// </summary>
        public static bool IsHash(string value){return value!=null&&Regex.IsMatch(value,"\\A[a-f0-9]{64}\\z");}
        public static void ValidatePath(string path)
        {
            // A segment is rejected if it is empty, . or .., ends in a dot or space, holds control
            // or <>"|?* characters, or is a device name with or without extension.
            // skills/prisaren-mcp/nul.md, runtime/../x.dll and a//b all throw.
            if(string.IsNullOrEmpty(path)||path.Length>220||path.Contains('\\')||path.Contains(':')||path.StartsWith("/")||path.Split('/').Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.Any(c=>c<32||"<>\"|?*".IndexOf(c)>=0)||Regex.IsMatch(p,"\\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("Unsafe path in PRISAREN MCP package.");
            // Runtime entries must be flat .dll files. Everything else must be a .md file under
            // skills/prisaren-mcp/.
            if(path.StartsWith("runtime/",StringComparison.Ordinal)){if(path.Substring(8).Contains('/')||!path.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Only runtime assemblies are allowed in the package runtime directory.");}
            else if(!path.StartsWith("skills/prisaren-mcp/",StringComparison.Ordinal)||!path.EndsWith(".md",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected file in PRISAREN MCP package.");
        }
        /// <summary>
        /// The destination must not exist, so the cleanup on failure deletes only what this call
        /// created.
        /// </summary>
        public void ExtractVerified(string archivePath, string destination)
        {
            // The archive's length and hash are checked before it is opened as a ZIP.
            if(new FileInfo(archivePath).Length!=ArchiveBytes||Hashing.File(archivePath)!=ArchiveSha256)throw new InvalidDataException("The downloaded PRISAREN MCP archive failed SHA-256 verification.");
            if(Directory.Exists(destination))throw new IOException("Package staging directory already exists.");
            Directory.CreateDirectory(destination);
            try{
                using(var zip=ZipFile.OpenRead(archivePath)){
                    // Lookup is case-sensitive here, unlike Validate's set, so an entry name must
                    // match its manifest path exactly.
                    var expected=Files.ToDictionary(f=>f.Path,f=>f,StringComparer.Ordinal);
                    // Equal counts plus removing each matched key mean that a repeated entry name
                    // fails on its second occurrence.
                    if(zip.Entries.Count!=expected.Count)throw new InvalidDataException("Unexpected ZIP entries.");
                    foreach(var entry in zip.Entries){
                        ValidatePath(entry.FullName);PackageFile file;
                        // Rejects entries whose length differs from the manifest, whose Unix mode
                        // bits in the upper 16 attribute bits mark a symbolic link, or whose DOS
                        // attributes carry the reparse-point flag.
                        if(!expected.TryGetValue(entry.FullName,out file)||entry.Length!=file.Size||((entry.ExternalAttributes>>16)&0xF000)==0xA000||((entry.ExternalAttributes&1024)!=0))throw new InvalidDataException("Invalid ZIP entry or symbolic link.");
                        expected.Remove(entry.FullName);
                        // ValidatePath has already rejected rooted, drive-qualified and dot-dot
                        // names, so the target stays under destination.
                        string target=Path.Combine(destination,entry.FullName.Replace('/',Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // CreateNew refuses an existing file, and CopyBounded stops at the
                        // manifest size even if the entry stream yields more.
                        using(var input=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None))CopyBounded(input,output,file.Size);
                        // The hash is taken from the file as written, after its streams are
                        // closed.
                        if(Hashing.File(target)!=file.Sha256)throw new InvalidDataException("Package file failed SHA-256 verification.");
                    }
                    if(expected.Count!=0)throw new InvalidDataException("Missing package files.");
                }
            }catch{Directory.Delete(destination,true);throw;}
        }
        /// <summary>
        /// Throws as soon as the running total passes length, before writing that chunk: with
        /// length 100 and a single 150-byte read, nothing is written. A stream that ends short
        /// throws EndOfStreamException.
        /// </summary>
        public static void CopyBounded(Stream input, Stream output, long length)
        {
            var buffer=new byte[81920];long copied=0;int read;
            while((read=input.Read(buffer,0,buffer.Length))!=0){copied+=read;if(copied>length)throw new InvalidDataException("Download or archive entry exceeds its declared size.");output.Write(buffer,0,read);}
            if(copied!=length)throw new EndOfStreamException("The PRISAREN MCP download was interrupted.");
        }
    }
    public static class Hashing
    {
        public static string Bytes(byte[] value){using(var sha=System.Security.Cryptography.SHA256.Create())return Hex(sha.ComputeHash(value));}
        public static string File(string path){using(var stream=System.IO.File.OpenRead(path))using(var sha=System.Security.Cryptography.SHA256.Create())return Hex(sha.ComputeHash(stream));}
        /// <summary>
        /// BitConverter gives uppercase pairs joined by dashes; removing the dashes and lowercasing
        /// yields 64 lowercase hex characters for SHA-256.
        /// </summary>
        static string Hex(byte[] value){return BitConverter.ToString(value).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Hashes the ASCII text of both file hashes, each followed by a newline, so a change to
        /// either file changes the result.
        /// </summary>
        public static string Compatibility(string editor,string contracts){return Bytes(System.Text.Encoding.ASCII.GetBytes(File(editor)+"\n"+File(contracts)+"\n"));}
    }
}
