using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using PRISAREN.Mcp.Abstractions;
using Xunit;

namespace PRISAREN.Mcp.Abstractions.Tests
{
    public class ProcessProbeTests
    {
        // Instance records store their times as round-trip text.
        private static DateTimeOffset? AsRecorded(DateTimeOffset time)
        {
            return DateTimeOffset.Parse(time.ToString("o", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        [Fact]
        public void ThisProcessIsLive()
        {
            ProcessProbeResult probe;
            using (Process self = Process.GetCurrentProcess())
                probe = ProcessProbe.Probe(self.Id);

            Assert.True(probe.IsRunning);
            Assert.NotNull(probe.StartTime);
            // The process started before this test and not long before it.
            Assert.InRange(probe.StartTime.Value, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now);
            Assert.NotNull(probe.ExecutablePath);

            Assert.Equal(InstanceRecordVerdict.Live, ProcessProbe.JudgeRecord(probe,
                AsRecorded(probe.StartTime.Value), DateTimeOffset.Now, probe.ExecutablePath));
            // Without the recorded process start nothing proves the record either way.
            Assert.Equal(InstanceRecordVerdict.Provenless, ProcessProbe.JudgeRecord(probe, null, null, null));
        }

        [Fact]
        public void RecordOfAnotherProcessIsStale()
        {
            ProcessProbeResult probe;
            using (Process self = Process.GetCurrentProcess())
                probe = ProcessProbe.Probe(self.Id);
            DateTimeOffset start = probe.StartTime.Value;

            // The pid now belongs to a process that started at another time than the recorded one ...
            Assert.Equal(InstanceRecordVerdict.Stale, ProcessProbe.JudgeRecord(probe, start.AddMinutes(-5), null, null));
            // ... or after the record was written ...
            Assert.Equal(InstanceRecordVerdict.Stale, ProcessProbe.JudgeRecord(probe, null, start.AddMinutes(-5), null));
            // ... or runs another program.
            Assert.Equal(InstanceRecordVerdict.Stale, ProcessProbe.JudgeRecord(probe, AsRecorded(start), null,
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"C:\other\editor.exe" : "/other/editor.exe"));
        }

        [Fact]
        public void DeadPidIsStale()
        {
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            int pid;
            using (Process child = Process.Start(new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", windows ? "/c exit 0" : "-c true")
                   { UseShellExecute = false }))
            {
                pid = child.Id;
                child.WaitForExit();
            }

            ProcessProbeResult probe = ProcessProbe.Probe(pid);
            Assert.False(probe.IsRunning);
            Assert.Equal(InstanceRecordVerdict.Stale, ProcessProbe.JudgeRecord(probe, DateTimeOffset.Now, DateTimeOffset.Now, "/x"));
        }
    }
}
