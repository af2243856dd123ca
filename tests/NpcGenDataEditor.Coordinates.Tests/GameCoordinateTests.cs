using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NpcGenDataEditor.Coordinates.Tests
{
    /// <summary>The game stand-in (stubs/elementclient) with its player at a known place.</summary>
    sealed class GameClient : IDisposable
    {
        readonly Process game;

        public GameClient(string position)
        {
            game = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elementclient"), position)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            Assert.StartsWith("ready", game.StandardOutput.ReadLine());
            Process = Process.GetProcessById(game.Id);
        }

        public Process Process { get; }

        public void Move(string position)
        {
            game.StandardInput.WriteLine(position);
            Assert.StartsWith("moved", game.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            if (!game.HasExited) game.Kill();
            game.WaitForExit();
            Process.Dispose();
            game.Dispose();
        }
    }

    public class GameCoordinateTests
    {
        static readonly string Helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelperProcess.exe");

        static GameCoordinateTests()
        {
            // OffsetsCacheManager keeps its cache under local application data; these tests use their own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",
                Path.Combine(Path.GetTempPath(), "npcgen-coordinates-" + Guid.NewGuid().ToString("N")));
        }

        static string Reason(Func<Task> request)
        {
            try { request().GetAwaiter().GetResult(); }
            catch (CoordinateReadException ex) { return ex.Reason; }
            return "answered";
        }

        [Fact]
        public void PositionIsReadAfterAutoDetectAndAgainFromTheCache()
        {
            using var game = new GameClient("1234.5 220.25 -876.75 90");
            Assert.False(OffsetsCacheManager.TryGetValidCached(game.Process, Helper, out _, out _, out _, out _));
            Assert.True(AutoOffsetsResolver.TryAutoDetect(game.Process, Helper, out var found));
            Assert.Equal(8, found.PointerSize);
            Assert.Equal(1.0, found.Confidence);
            OffsetsCacheManager.Store(game.Process, found);

            game.Move("-50 7.5 300 0");
            Assert.True(OffsetsCacheManager.TryGetValidCached(game.Process, Helper, out var offsets, out _, out _, out _));
            Assert.True(AutoCoordinateReader.TryReadViaHelper(game.Process, Helper, offsets, out var c));
            Assert.Equal((-50f, 7.5f, 300f, 0f, 0f, 1f), (c.X, c.Y, c.Z, c.DirX, c.DirY, c.DirZ));
        }

        [Fact]
        public void RequestsFailWithTheReasonsTheDialogsName()
        {
            var game = new GameClient("1 2 3 45");
            var client = GameClientIdentity.FromProcess(game.Process);
            Assert.True(AutoOffsetsResolver.TryAutoDetect(game.Process, Helper, out var found));
            var offsets = found.Offsets;
            var stale = new GameClientIdentity(client.ProcessId, client.StartedUtcTicks + 1, client.DisplayName);
            var wrongChain = offsets;
            wrongChain.baseChain = new[] { offsets.baseChain[0], offsets.baseChain[1], offsets.baseChain[2] + 8 };

            Assert.Equal(3f, GameCoordinateReader.ReadAsync(Helper, client, offsets, 0, CancellationToken.None).GetAwaiter().GetResult().PosZ);
            Assert.Equal("HelperMissing", Reason(() => GameCoordinateReader.ReadAsync(Helper + ".missing", client, offsets, 0, CancellationToken.None)));
            Assert.Equal("ArchitectureMismatch", Reason(() => GameCoordinateReader.ReadAsync(Helper, client, offsets, 4, CancellationToken.None)));
            Assert.Equal("InvalidOffsets", Reason(() => GameCoordinateReader.ReadAsync(Helper, client, wrongChain, 0, CancellationToken.None)));
            Assert.Equal("ChangedClient", Reason(() => GameCoordinateReader.GetInfoAsync(Helper, stale, CancellationToken.None)));
            Assert.Equal("Timeout", Reason(() => GameCoordinateReader.ExecuteAsync(Helper, "info " + client.ProcessId, CancellationToken.None, 1)));
            using (var cancel = new CancellationTokenSource())
            {
                Task<string> running = GameCoordinateReader.ExecuteAsync(Helper, "scancoords " + client.ProcessId, cancel.Token, 0);
                cancel.Cancel();
                Assert.Equal("Cancelled", Reason(() => running));
            }
            game.Dispose();
            Assert.Equal("ClientExited", Reason(() => GameCoordinateReader.ReadAsync(Helper, client, offsets, 0, CancellationToken.None)));
        }

        /// <summary>Runs posted continuations never, as a UI thread blocked on the task would.</summary>
        sealed class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
            public override void Send(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void CallerBlockingOnItsOwnContextGetsTheAnswer()
        {
            using var game = new GameClient("1 2 3 45");
            var client = GameClientIdentity.FromProcess(game.Process);
            GameClientInfo info = null;
            var caller = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                info = GameCoordinateReader.GetInfoAsync(Helper, client, CancellationToken.None).GetAwaiter().GetResult();
            }) { IsBackground = true };
            caller.Start();
            Assert.True(caller.Join(30000), "GetInfoAsync resumed on the blocked caller's context");
            Assert.Equal(8, info.PointerSize);
            Assert.StartsWith("elementclient:", info.ExecutableKey);
        }
    }
}
