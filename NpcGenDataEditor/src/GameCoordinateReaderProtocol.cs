/*
 * Defines the data passed between the coordinate-reading code. GameClientIdentity pins down one
 * running process by its ID and start time, and GameClientInfo carries a client's pointer size,
 * module base and executable key. CoordinateReadException carries a short reason code that the
 * dialogs turn into messages.
 */
using System;
using System.Diagnostics;

namespace NpcGenDataEditor
{
    // Identifies one concrete client process and the exact instant it started.
    // PID alone can be reused, so the start time is part of the identity.
    public sealed class GameClientIdentity
    {
        public GameClientIdentity(int processId, long startedUtcTicks, string displayName)
        {
            ProcessId = processId;
            StartedUtcTicks = startedUtcTicks;
            DisplayName = displayName;
        }

        public int ProcessId { get; }
        public long StartedUtcTicks { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Reading StartTime can throw for a process that has exited or cannot be accessed, and
        /// FindClients catches those exceptions. UTC ticks keep the value independent of the local
        /// time zone. The display name looks like "name — window title (PID 1234)", and ToString
        /// shows it in the client list.
        /// </summary>
        public static GameClientIdentity FromProcess(Process process)
        {
            return new GameClientIdentity(process.Id,
                process.StartTime.ToUniversalTime().Ticks,
                string.Format("{0} — {1} (PID {2})", process.ProcessName,
                    process.MainWindowTitle, process.Id));
        }

        /// <summary>
        /// Compares the ID and start ticks but not the display name, so a change of window title
        /// does not alter the identity. A null argument gives false.
        /// </summary>
        public bool SameInstance(GameClientIdentity other)
        {
            return other != null && ProcessId == other.ProcessId &&
                StartedUtcTicks == other.StartedUtcTicks;
        }

        public override string ToString() => DisplayName;
    }

    public sealed class GameClientInfo
    {
        public GameClientInfo(int pointerSize, ulong moduleBase, string executableKey)
        {
            PointerSize = pointerSize;
            ModuleBase = moduleBase;
            ExecutableKey = executableKey;
        }

        public int PointerSize { get; }
        public ulong ModuleBase { get; }
        public string ExecutableKey { get; }
    }

    public sealed class CoordinateReadException : Exception
    {
        /// <summary>
        /// The reason code also becomes the exception's Message, for example "Timeout".
        /// </summary>
        public CoordinateReadException(string reason) : base(reason) { Reason = reason; }
        public string Reason { get; }
    }
}
