using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NpcGenDataEditor
{
    /// <summary>
    /// Client of the coordinate helper (HelperProcess.exe beside the editor). Each request is one
    /// helper run; the arguments name the request, stdout holds the single reply, exit code 0 means
    /// the helper answered (a failure is answered as "FAIL &lt;Reason&gt; [detail]"):
    ///   scancoords &lt;pid&gt;  JSON read by AutoOffsetsResolver
    ///   info &lt;pid&gt;        {"ok":true,"pointerSize":8,"moduleBase":"0x…","executableKey":"…"}
    ///   read &lt;pid&gt; &lt;pointerSize&gt; &lt;root,off1,off2…&gt; &lt;posX,posY,posZ&gt; &lt;dirX,dirY,dirZ&gt;
    ///                     {"ok":true,"x":…,"y":…,"z":…,"dirX":…,"dirY":…,"dirZ":…}
    /// Numbers in requests are hex ("0x30", "-0x8"); pointerSize 0 means the client's own. The
    /// helper reads [root], then [p + off] for every further offset, and the floats at p + field.
    /// Every caller blocks on these tasks, some on the UI thread, so no await resumes on the
    /// caller's context.
    /// </summary>
    public static class GameCoordinateReader
    {
        const int DefaultTimeoutMs = 10000;

        public static async Task<string> ExecuteAsync(string helperExePath, string arguments,
                                                      CancellationToken ct, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(helperExePath) || !File.Exists(helperExePath))
                throw new CoordinateReadException("HelperMissing");
            if (ct.IsCancellationRequested) throw new CoordinateReadException("Cancelled");

            ProcessStartInfo start = new ProcessStartInfo(helperExePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(helperExePath))
            };
            Process helper;
            try { helper = Process.Start(start); }
            catch (Win32Exception) { throw new CoordinateReadException("HelperFailed"); }
            catch (InvalidOperationException) { throw new CoordinateReadException("HelperFailed"); }
            if (helper == null) throw new CoordinateReadException("HelperFailed");

            // The reply is read on a thread of its own, so a pool busy with blocked callers cannot
            // hold up the answer, the timeout or the cancellation; whichever comes first wins.
            TaskCompletionSource<string> answer = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Thread reader = new Thread(() =>
            {
                using (helper)
                {
                    try
                    {
                        string reply = helper.StandardOutput.ReadToEnd();
                        helper.WaitForExit();
                        if (helper.ExitCode == 0) answer.TrySetResult(reply);
                        else answer.TrySetException(new CoordinateReadException("HelperFailed"));
                    }
                    catch (Exception) { answer.TrySetException(new CoordinateReadException("HelperFailed")); }
                }
            }) { IsBackground = true, Name = "HelperProcess reply" };
            reader.Start();

            using (CancellationTokenSource timeout = timeoutMs > 0
                       ? new CancellationTokenSource(timeoutMs) : new CancellationTokenSource())
            using (ct.Register(() => answer.TrySetCanceled()))
            using (timeout.Token.Register(() => answer.TrySetCanceled()))
            {
                try { return await answer.Task.ConfigureAwait(false); }
                catch (TaskCanceledException)
                {
                    try { helper.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
                    throw new CoordinateReadException(ct.IsCancellationRequested ? "Cancelled" : "Timeout");
                }
            }
        }

        public static async Task<GameClientInfo> GetInfoAsync(string helperExePath,
                                                               GameClientIdentity client,
                                                               CancellationToken ct)
        {
            using (JsonDocument reply = await RequestAsync(helperExePath, client,
                       FormattableString.Invariant($"info {client.ProcessId}"), ct).ConfigureAwait(false))
            {
                try
                {
                    JsonElement root = reply.RootElement;
                    return new GameClientInfo(root.GetProperty("pointerSize").GetInt32(),
                        ParseHex(root.GetProperty("moduleBase").GetString()),
                        root.GetProperty("executableKey").GetString());
                }
                catch (Exception ex) when (!(ex is CoordinateReadException))
                { throw new CoordinateReadException("ProtocolError"); }
            }
        }

        public static async Task<ClassPosition> ReadAsync(string helperExePath, GameClientIdentity client,
                                                          CoordinateOffsets offsets, int pointerSize,
                                                          CancellationToken ct)
        {
            if (offsets.baseChain == null || offsets.baseChain.Length == 0)
                throw new CoordinateReadException("InvalidOffsets");
            string request = string.Join(" ", "read",
                client.ProcessId.ToString(CultureInfo.InvariantCulture),
                pointerSize.ToString(CultureInfo.InvariantCulture),
                Hex(offsets.baseChain),
                Hex(offsets.posX, offsets.posY, offsets.posZ),
                Hex(offsets.dirX, offsets.dirY, offsets.dirZ));
            using (JsonDocument reply = await RequestAsync(helperExePath, client, request, ct).ConfigureAwait(false))
            {
                try
                {
                    JsonElement root = reply.RootElement;
                    return new ClassPosition(
                        root.GetProperty("x").GetSingle(), root.GetProperty("y").GetSingle(),
                        root.GetProperty("z").GetSingle(), root.GetProperty("dirX").GetSingle(),
                        root.GetProperty("dirY").GetSingle(), root.GetProperty("dirZ").GetSingle());
                }
                catch (Exception ex) when (!(ex is CoordinateReadException))
                { throw new CoordinateReadException("ProtocolError"); }
            }
        }

        /// <summary>
        /// Runs one info/read request for exactly this client instance: it must still be running
        /// before and after the helper answers, and an answer must be "ok" JSON.
        /// </summary>
        static async Task<JsonDocument> RequestAsync(string helperExePath, GameClientIdentity client,
                                                     string request, CancellationToken ct)
        {
            EnsureSameClient(client);
            string reply = (await ExecuteAsync(helperExePath, request, ct, DefaultTimeoutMs)
                .ConfigureAwait(false) ?? string.Empty).Trim();
            EnsureSameClient(client);
            if (reply.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase))
            {
                string reason = reply.Split(new[] { ' ' }, 3).ElementAtOrDefault(1) ?? string.Empty;
                switch (reason)
                {
                    case "AccessDenied": case "ArchitectureMismatch": case "InvalidOffsets": case "ClientExited":
                        throw new CoordinateReadException(reason);
                    default:
                        throw new CoordinateReadException("HelperFailed");
                }
            }
            JsonDocument doc;
            try { doc = JsonDocument.Parse(reply); }
            catch (JsonException) { throw new CoordinateReadException("ProtocolError"); }
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("ok", out JsonElement ok)
                || ok.ValueKind != JsonValueKind.True)
            {
                doc.Dispose();
                throw new CoordinateReadException("ProtocolError");
            }
            return doc;
        }

        static void EnsureSameClient(GameClientIdentity client)
        {
            Process process;
            try { process = Process.GetProcessById(client.ProcessId); }
            catch (ArgumentException) { throw new CoordinateReadException("ClientExited"); }
            using (process)
            {
                long started;
                try
                {
                    if (process.HasExited) throw new CoordinateReadException("ClientExited");
                    started = process.StartTime.ToUniversalTime().Ticks;
                }
                catch (InvalidOperationException) { throw new CoordinateReadException("ClientExited"); }
                catch (Win32Exception) { throw new CoordinateReadException("AccessDenied"); }
                if (started != client.StartedUtcTicks) throw new CoordinateReadException("ChangedClient");
            }
        }

        static string Hex(params long[] values)
        {
            return string.Join(",", values.Select(v => v < 0
                ? "-0x" + (-v).ToString("X", CultureInfo.InvariantCulture)
                : "0x" + v.ToString("X", CultureInfo.InvariantCulture)));
        }

        static ulong ParseHex(string text)
        {
            string digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            return ulong.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}
