using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// The measurements taken for one tasks format version: notes, count
    /// paths, the measured leaves and their states grouped by normalized
    /// name, and the serialized graph sizes.
    /// </summary>
    internal sealed class VersionMeasurement
    {
        /// <summary>
        /// Every other member starts empty or unset; BlockedReason stays null while the version can
        /// be measured.
        /// </summary>
        public VersionMeasurement(int version)
        {
            Version = version;
        }

        public int Version { get; }

        /// <summary>
        /// Set when the version could not be measured, with the reason.
        /// </summary>
        public string? BlockedReason { get; set; }

        public List<string> Notes { get; } = new List<string>();
        public List<string> CountPaths { get; } = new List<string>();
        public List<LeafMeasurement> Leaves { get; } = new List<LeafMeasurement>();
        /// <summary>
        /// Keys are compared ordinally, so norms that differ only by case are kept apart.
        /// </summary>
        public Dictionary<string, NormMeasurement> ByNorm { get; } =
            new Dictionary<string, NormMeasurement>(StringComparer.Ordinal);

        public int DefaultGraphBytes { get; set; }
        public int GrownGraphBytes { get; set; }
    }

    internal sealed class LeafMeasurement
    {
        public LeafMeasurement(string path, string norm, string member, FieldState state, string detail,
            IReadOnlyList<string>? others = null, IReadOnlyList<string>? changedBy = null, bool conditional = false)
        {
            Path = path;
            Norm = norm;
            Member = member;
            State = state;
            Detail = detail;
            // Missing lists become one shared empty array, so readers never meet null.
            Others = others ?? None;
            ChangedBy = changedBy ?? None;
            Conditional = conditional;
        }
        public bool Conditional { get; }
        public string Path { get; }
        public string Norm { get; }
        public string Member { get; }
        public FieldState State { get; }
        public string Detail { get; }
        public IReadOnlyList<string> Others { get; }
        public IReadOnlyList<string> ChangedBy { get; }

        private static readonly string[] None = new string[0];
    }

    internal sealed class NormMeasurement
    {
        public NormMeasurement(string norm, string member, FieldState? state, string detail,
            IReadOnlyList<string> others, IReadOnlyList<string> changedBy, bool conditional = false)
        {
            Norm = norm;
            Member = member;
            State = state;
            Detail = detail;
            Others = others;
            ChangedBy = changedBy;
            Conditional = conditional;
        }
        public bool Conditional { get; }
        public string Norm { get; }
        public string Member { get; }
        /// <summary>
        /// A null state means the leaves under this norm disagree, and StateName shows it as
        /// "Mixed".
        /// </summary>
        public FieldState? State { get; }
        public string Detail { get; }
        public IReadOnlyList<string> Others { get; }
        public IReadOnlyList<string> ChangedBy { get; }

        public string StateName => State?.ToString() ?? "Mixed";
    }
}
