// Stand-in for HelperProcess.exe, the external coordinate helper the NpcGen editor runs beside
// itself (NpcGenDataEditor: GameCoordinateReader, AutoOffsetsResolver, OffsetsCacheManager).
// It reads another process's memory for real, through /proc/<pid>/mem and /proc/<pid>/maps (the
// Linux counterpart of OpenProcess/ReadProcessMemory; as root, or for a process of the same user).
// One request per run, the reply on stdout, exit code 0 when answered; the request forms are the
// ones GameCoordinateReader documents:
//   scancoords <pid>   finds a pointer chain from a static slot of the client's executable to the
//                      host player (position floats followed by a unit direction vector)
//   info <pid>         pointer size, module base and a key for the client executable
//   read <pid> <pointerSize> <root,off1,…> <posX,posY,posZ> <dirX,dirY,dirZ>
// Failures are answered "FAIL <Reason> <detail>" (AccessDenied, ClientExited, InvalidOffsets,
// ArchitectureMismatch, NotFound, BadRequest).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace HelperProcess
{
    sealed class HelperFailure : Exception
    {
        public HelperFailure(string reason, string detail) : base(reason + " " + detail) { Reason = reason; }
        public string Reason { get; }
    }

    sealed class Mapping
    {
        public ulong Start, End;
        public string Perms = "", Path = "";
        public bool Writable => Perms.Length > 1 && Perms[1] == 'w';
        public bool Readable => Perms.Length > 0 && Perms[0] == 'r';
    }

    /// <summary>Memory of one running process.</summary>
    sealed class ProcessMemory : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern IntPtr pread(int fd, byte[] buf, UIntPtr count, long offset);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr readlink(string path, byte[] buf, UIntPtr size);

        const int EPERM = 1, ENOENT = 2, ESRCH = 3, EACCES = 13;
        readonly int _fd;
        public readonly int Pid;
        public readonly string ExePath;
        public readonly int PointerSize;
        public readonly List<Mapping> Maps;

        public ProcessMemory(int pid)
        {
            Pid = pid;
            string proc = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
            if (!Directory.Exists(proc)) throw new HelperFailure("ClientExited", "no process " + pid);
            _fd = open(proc + "/mem", 0);
            if (_fd < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                if (errno == ENOENT || errno == ESRCH) throw new HelperFailure("ClientExited", "process " + pid + " ended");
                if (errno == EACCES || errno == EPERM) throw new HelperFailure("AccessDenied", "cannot open memory of " + pid);
                throw new HelperFailure("HelperFailed", "open errno " + errno);
            }
            byte[] link = new byte[4096];
            long n = readlink(proc + "/exe", link, (UIntPtr)link.Length).ToInt64();
            if (n <= 0) throw new HelperFailure("AccessDenied", "cannot resolve executable of " + pid);
            ExePath = Encoding.UTF8.GetString(link, 0, (int)n);
            byte[] elf = new byte[5];
            using (FileStream exe = File.OpenRead(proc + "/exe")) exe.Read(elf, 0, 5);
            PointerSize = elf[4] == 2 ? 8 : 4;
            Maps = File.ReadAllLines(proc + "/maps").Select(ParseMapping).ToList();
        }

        static Mapping ParseMapping(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
            string[] range = parts[0].Split('-');
            return new Mapping
            {
                Start = ulong.Parse(range[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                End = ulong.Parse(range[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                Perms = parts[1],
                Path = parts.Length > 5 ? parts[5].Trim() : ""
            };
        }

        public ulong ModuleBase => Maps.Where(m => m.Path == ExePath).Min(m => m.Start);

        public bool IsHeap(ulong address) =>
            Maps.Any(m => address >= m.Start && address < m.End && m.Readable && m.Writable
                          && (m.Path.Length == 0 || m.Path == "[heap]"));

        public byte[] TryRead(ulong address, int count)
        {
            if (address == 0 || address > long.MaxValue) return null;
            byte[] buffer = new byte[count];
            long got = pread(_fd, buffer, (UIntPtr)count, (long)address).ToInt64();
            return got == count ? buffer : null;
        }

        public ulong Pointer(byte[] block, int offset) =>
            PointerSize == 8 ? BitConverter.ToUInt64(block, offset) : BitConverter.ToUInt32(block, offset);

        public void Dispose() => close(_fd);
    }

    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid))
                    throw new HelperFailure("BadRequest", "usage: scancoords|info|read <pid> …");
                using (ProcessMemory memory = new ProcessMemory(pid))
                {
                    switch (args[0])
                    {
                        case "scancoords": Console.WriteLine(ScanCoords(memory)); break;
                        case "info": Console.WriteLine(Info(memory)); break;
                        case "read" when args.Length == 6: Console.WriteLine(Read(memory, args)); break;
                        default: throw new HelperFailure("BadRequest", "unknown request " + args[0]);
                    }
                }
            }
            catch (HelperFailure failure)
            {
                Console.WriteLine("FAIL " + failure.Message);
            }
            return 0;
        }

        static string Hex(ulong value) => "0x" + value.ToString("X", CultureInfo.InvariantCulture);

        static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        static string Info(ProcessMemory memory)
        {
            string key;
            using (FileStream exe = File.OpenRead("/proc/" + memory.Pid + "/exe"))
            using (SHA256 sha = SHA256.Create())
            {
                key = Path.GetFileName(memory.ExePath) + ":" + exe.Length + ":"
                      + BitConverter.ToString(sha.ComputeHash(exe), 0, 16).Replace("-", "");
            }
            return "{\"ok\":true,\"pointerSize\":" + memory.PointerSize + ",\"moduleBase\":\"" + Hex(memory.ModuleBase)
                   + "\",\"executableKey\":\"" + key + "\"}";
        }

        static long ParseNumber(string text)
        {
            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            string digits = negative ? text.Substring(1) : text;
            long value = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? (long)ulong.Parse(digits.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(digits, CultureInfo.InvariantCulture);
            return negative ? -value : value;
        }

        static string Read(ProcessMemory memory, string[] args)
        {
            long[] chain, pos, dir;
            int pointerSize;
            try
            {
                pointerSize = int.Parse(args[2], CultureInfo.InvariantCulture);
                chain = args[3].Split(',').Select(ParseNumber).ToArray();
                pos = args[4].Split(',').Select(ParseNumber).ToArray();
                dir = args[5].Split(',').Select(ParseNumber).ToArray();
            }
            catch (FormatException) { throw new HelperFailure("BadRequest", "malformed read request"); }
            if (pos.Length != 3 || dir.Length != 3) throw new HelperFailure("BadRequest", "three position and direction fields expected");
            if (pointerSize != 0 && pointerSize != memory.PointerSize)
                throw new HelperFailure("ArchitectureMismatch", "client pointers are " + memory.PointerSize + " bytes");

            ulong address = (ulong)chain[0];
            for (int i = 0; i < chain.Length; i++)
            {
                if (i > 0) address = unchecked(address + (ulong)chain[i]);
                byte[] slot = memory.TryRead(address, memory.PointerSize);
                if (slot == null) throw new HelperFailure("InvalidOffsets", "unreadable pointer at " + Hex(address));
                address = memory.Pointer(slot, 0);
            }
            float[] values = pos.Concat(dir).Select(field =>
            {
                byte[] raw = memory.TryRead(unchecked(address + (ulong)field), 4);
                if (raw == null) throw new HelperFailure("InvalidOffsets", "unreadable field at " + Hex(address) + "+" + field);
                return BitConverter.ToSingle(raw, 0);
            }).ToArray();
            return "{\"ok\":true,\"x\":" + Number(values[0]) + ",\"y\":" + Number(values[1]) + ",\"z\":" + Number(values[2])
                   + ",\"dirX\":" + Number(values[3]) + ",\"dirY\":" + Number(values[4]) + ",\"dirZ\":" + Number(values[5]) + "}";
        }

        const int ChainWindow = 0x100;  // offsets searched at each pointer step
        const int ObjectWindow = 0x200; // bytes of the final object searched for position and direction

        /// <summary>
        /// Walks [slot] → +off1 → +off2 from every pointer-sized slot of the executable's writable
        /// data into heap objects, and looks in each reached object for three plausible position
        /// floats followed (nearest first) by a unit-length direction vector.
        /// </summary>
        static string ScanCoords(ProcessMemory memory)
        {
            int ptr = memory.PointerSize;
            ulong moduleBase = memory.ModuleBase;
            var blocks = new Dictionary<ulong, byte[]>();
            byte[] Block(ulong address, int size)
            {
                if (!blocks.TryGetValue(address, out byte[] block)) blocks[address] = block = memory.TryRead(address, size);
                return block;
            }

            // First chain found for each distinct player object: (root slot, off1, off2, posBase, dirBase).
            var found = new Dictionary<ulong, Tuple<ulong, int, int, int, int>>();
            foreach (Mapping data in memory.Maps.Where(m => m.Path == memory.ExePath && m.Writable))
            {
                byte[] statics = memory.TryRead(data.Start, (int)(data.End - data.Start));
                if (statics == null) continue;
                for (int s = 0; s + ptr <= statics.Length; s += ptr)
                {
                    ulong p0 = memory.Pointer(statics, s);
                    if (!memory.IsHeap(p0)) continue;
                    byte[] b0 = Block(p0, ChainWindow);
                    for (int off1 = 0; b0 != null && off1 < ChainWindow; off1 += ptr)
                    {
                        ulong p1 = memory.Pointer(b0, off1);
                        if (!memory.IsHeap(p1)) continue;
                        byte[] b1 = Block(p1, ChainWindow);
                        for (int off2 = 0; b1 != null && off2 < ChainWindow; off2 += ptr)
                        {
                            ulong p2 = memory.Pointer(b1, off2);
                            if (found.ContainsKey(p2) || !memory.IsHeap(p2)) continue;
                            byte[] obj = Block(p2, ObjectWindow);
                            if (obj != null && FindPlayer(obj, out int posBase, out int dirBase))
                                found[p2] = Tuple.Create(data.Start + (ulong)s, off1, off2, posBase, dirBase);
                        }
                    }
                }
            }
            if (found.Count == 0) throw new HelperFailure("NotFound", "no pointer chain to a player position");
            var best = found.Values.First();
            ulong root = best.Item1;
            return "{\"ok\":true,\"pointerSize\":" + ptr
                   + ",\"moduleBase\":\"" + Hex(moduleBase) + "\",\"rootRva\":\"" + Hex(root - moduleBase)
                   + "\",\"rootAddress\":\"" + Hex(root) + "\",\"chain\":[\"" + Hex((ulong)best.Item2) + "\",\"" + Hex((ulong)best.Item3)
                   + "\"],\"posBase\":\"" + Hex((ulong)best.Item4) + "\",\"dirBase\":\"" + Hex((ulong)best.Item5)
                   + "\",\"confidence\":" + (1.0 / found.Count).ToString("R", CultureInfo.InvariantCulture) + "}";
        }

        static bool Plausible(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= 1e6f
                                           && (v == 0f || Math.Abs(v) >= 1e-30f); // small integers read as floats are denormal

        static bool FindPlayer(byte[] obj, out int posBase, out int dirBase)
        {
            posBase = dirBase = 0;
            int bestGap = int.MaxValue;
            for (int p = 0; p + 12 <= obj.Length; p += 4)
            {
                float x = BitConverter.ToSingle(obj, p), y = BitConverter.ToSingle(obj, p + 4), z = BitConverter.ToSingle(obj, p + 8);
                if (!Plausible(x) || !Plausible(y) || !Plausible(z) || (x == 0f && y == 0f && z == 0f)) continue;
                for (int d = p + 12; d + 12 <= obj.Length && d - (p + 12) < bestGap; d += 4)
                {
                    float dx = BitConverter.ToSingle(obj, d), dy = BitConverter.ToSingle(obj, d + 4), dz = BitConverter.ToSingle(obj, d + 8);
                    if (!Plausible(dx) || !Plausible(dy) || !Plausible(dz)) continue;
                    double length = Math.Sqrt((double)dx * dx + (double)dy * dy + (double)dz * dz);
                    if (Math.Abs(length - 1.0) > 1e-3) continue;
                    bestGap = d - (p + 12);
                    posBase = p;
                    dirBase = d;
                }
            }
            return bestGap != int.MaxValue;
        }
    }
}
