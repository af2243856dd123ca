using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace PRISAREN.Mcp.Abstractions
{
    /// <summary>What an editor instance record says about its process, judged against the running process.</summary>
    public enum InstanceRecordVerdict
    {
        /// <summary>The record's process runs and matches the record.</summary>
        Live,

        /// <summary>A process runs under the pid, but nothing proves or disproves that it is the recorded one.</summary>
        Provenless,

        /// <summary>The recorded process is gone: the pid is free, or now belongs to another process or program.</summary>
        Stale,
    }

    /// <summary>A snapshot of one process id. Start time and path are null when they cannot be read.</summary>
    public sealed class ProcessProbeResult
    {
        public ProcessProbeResult(int processId, bool isRunning, DateTimeOffset? startTime, string executablePath)
        {
            ProcessId = processId;
            IsRunning = isRunning;
            StartTime = startTime;
            ExecutablePath = executablePath;
        }

        public int ProcessId { get; }
        public bool IsRunning { get; }
        public DateTimeOffset? StartTime { get; }
        public string ExecutablePath { get; }
    }

    /// <summary>Reads a process's identity (start time and program) and judges instance records with it.</summary>
    public static class ProcessProbe
    {
        // Start times are read with different precision by different readers (/proc counts clock ticks),
        // so times this close are one start.
        private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(1);

        /// <summary>The state of process <paramref name="pid"/> now.</summary>
        public static ProcessProbeResult Probe(int pid)
        {
            if (pid <= 0) throw new ArgumentOutOfRangeException(nameof(pid));
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ProbeWindows(pid) : ProbeProc(pid);
        }

        /// <summary>
        /// Judges an instance record (its process start time, its own start time and its program)
        /// against <paramref name="probe"/>. A dead pid, a process that started at another time or
        /// after the record was written, or another program is <see cref="InstanceRecordVerdict.Stale"/>;
        /// a match on the recorded process start time is <see cref="InstanceRecordVerdict.Live"/>; a
        /// running process that cannot be compared is <see cref="InstanceRecordVerdict.Provenless"/>.
        /// </summary>
        public static InstanceRecordVerdict JudgeRecord(ProcessProbeResult probe, DateTimeOffset? processStartedAt,
            DateTimeOffset? startedAt, string exe)
        {
            if (probe == null) throw new ArgumentNullException(nameof(probe));
            if (!probe.IsRunning) return InstanceRecordVerdict.Stale;
            if (probe.StartTime.HasValue)
            {
                if (processStartedAt.HasValue && (probe.StartTime.Value - processStartedAt.Value).Duration() > StartTolerance)
                    return InstanceRecordVerdict.Stale;
                // A process that started after the record was written cannot have written it.
                if (startedAt.HasValue && probe.StartTime.Value - startedAt.Value > StartTolerance)
                    return InstanceRecordVerdict.Stale;
            }
            if (!string.IsNullOrEmpty(exe) && probe.ExecutablePath != null && !SamePath(exe, probe.ExecutablePath))
                return InstanceRecordVerdict.Stale;
            return probe.StartTime.HasValue && processStartedAt.HasValue
                ? InstanceRecordVerdict.Live
                : InstanceRecordVerdict.Provenless;
        }

        private static bool SamePath(string a, string b)
        {
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            try
            {
                a = Path.GetFullPath(a);
                b = Path.GetFullPath(b);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException
                                              || exception is PathTooLongException)
            {
            }
            return string.Equals(a, b, windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        private static ProcessProbeResult ProbeWindows(int pid)
        {
            Process process;
            try { process = Process.GetProcessById(pid); }
            catch (ArgumentException) { return new ProcessProbeResult(pid, false, null, null); }
            using (process)
            {
                DateTimeOffset? start = null;
                string path = null;
                try
                {
                    if (process.HasExited) return new ProcessProbeResult(pid, false, null, null);
                }
                catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException)
                {
                    // No access to the exit state: the process exists.
                }
                try { start = new DateTimeOffset(process.StartTime); }
                catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException) { }
                try { path = process.MainModule?.FileName; }
                catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException) { }
                return new ProcessProbeResult(pid, true, start, path);
            }
        }

        // Linux and other /proc systems (Mono's Process.StartTime and MainModule are not reliable there).
        private static ProcessProbeResult ProbeProc(int pid)
        {
            string directory = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
            string stat;
            try { stat = File.ReadAllText(directory + "/stat"); }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                return new ProcessProbeResult(pid, false, null, null);
            }
            // The command name in parentheses may hold spaces and ')'; the fields follow the last ')'.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            // Field 3 (state) is fields[0]; a zombie has ended and only waits to be reaped.
            if (fields[0] == "Z" || fields[0] == "X") return new ProcessProbeResult(pid, false, null, null);
            DateTimeOffset? start = null;
            long ticks = long.Parse(fields[19], CultureInfo.InvariantCulture); // field 22: starttime in clock ticks
            long? boot = BootTime();
            if (boot.HasValue)
            {
                // USER_HZ is 100 on every Linux platform .NET runs on.
                start = DateTimeOffset.FromUnixTimeSeconds(boot.Value).AddTicks(ticks * (TimeSpan.TicksPerSecond / 100));
            }
            return new ProcessProbeResult(pid, true, start, Program(directory));
        }

        private static long? BootTime()
        {
            foreach (string line in File.ReadAllLines("/proc/stat"))
            {
                if (line.StartsWith("btime ", StringComparison.Ordinal))
                    return long.Parse(line.Substring(6).Trim(), CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// The program of a process: its executable, or for a Mono-hosted program the assembly the
        /// runtime was started with.
        /// </summary>
        private static string Program(string directory)
        {
            string exe = ReadLink(directory + "/exe");
            if (exe == null) return null;
            if (!Path.GetFileName(exe).StartsWith("mono", StringComparison.Ordinal)) return exe;
            string[] args;
            try { args = File.ReadAllText(directory + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries); }
            catch (IOException) { return exe; }
            string cwd = ReadLink(directory + "/cwd");
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("-", StringComparison.Ordinal)) continue;
                return cwd != null ? Path.Combine(cwd, args[i]) : args[i];
            }
            return exe;
        }

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            long length = (long)readlink(path, buffer, (IntPtr)buffer.Length);
            if (length <= 0) return null;
            return System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    }
}
