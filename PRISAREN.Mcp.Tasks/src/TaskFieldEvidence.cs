using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using PRISAREN.Mcp.Tasks.Measurement;

namespace PRISAREN.Mcp.Tasks
{
    /// <summary>
    /// Measures the writable boundary of a task parser type, one layout version at a time.
    /// Evidence is per version, not global: the same CLR member may be Writable on one
    /// version and Unsafe on another. One instance is kept per parser type and each
    /// version is measured once, on demand.
    /// </summary>
    public sealed class TaskFieldEvidence
    {
        /// <summary>One evidence instance per parser type.</summary>
        private static readonly ConcurrentDictionary<Type, TaskFieldEvidence> Instances = new ConcurrentDictionary<Type, TaskFieldEvidence>();
        private readonly Lazy<FieldProbe> _probe;
        private readonly ConcurrentDictionary<int, Lazy<Measured>> _versions = new ConcurrentDictionary<int, Lazy<Measured>>();

        private TaskFieldEvidence(Type parserType)
        {
            ParserType = parserType;
            // Lazy so the probe is only built when a version is first measured; the
            // per-version results are measured on demand as well.
            _probe = new Lazy<FieldProbe>(delegate() { return new FieldProbe(parserType); });
        }

        public Type ParserType { get; }

        /// <summary>Evidence for AWARD_DATA.</summary>
        public static TaskFieldEvidence Awards { get { return For(typeof(tasks.AWARD_DATA)); } }

        /// <summary>Evidence for a task parser class, e.g. ATaskTempl or AWARD_DATA.</summary>
        public static TaskFieldEvidence For(Type parserType)
        {
            if (parserType == null) throw new ArgumentNullException("parserType");

            // GetOrAdd may run the factory more than once under a race, but only one instance is
            // stored and returned; the constructor only builds a Lazy, so a discarded instance
            // costs nothing.
            return Instances.GetOrAdd(parserType, delegate(Type type) { return new TaskFieldEvidence(type); });
        }

        public TaskVersionEvidence Measure(int version)
        {
            return Entry(version).Evidence;
        }

        /// <summary>True only if this version has been measured (lazily each version keeps its own result).</summary>
        public bool IsMeasured(int version)
        {
            Lazy<Measured> entry;

            // Checking IsValueCreated rather than presence alone matters: an entry is added before
            // its measurement runs, so a version being measured, or one whose measurement threw,
            // reports false.
            return _versions.TryGetValue(version, out entry) && entry.IsValueCreated;
        }

        internal FieldProbe Probe { get { return _probe.Value; } }

        internal VersionMeasurement Raw(int version) { return Entry(version).Raw; }

        private Measured Entry(int version)
        {
            return _versions.GetOrAdd(
                version,
                delegate(int v) { return new Lazy<Measured>(delegate() { return Run(v); }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication); }).Value;
        }

        private Measured Run(int version)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The probe is built here on the first measured version, not when the evidence
            // instance is created.
            FieldProbe probe = _probe.Value;
            VersionMeasurement raw = probe.Measure(version);
            Dictionary<string, TaskFieldMeasurement> fields = Collapse(raw, probe.Shape);
            // The elapsed time covers probing and collapsing; it is zero-based per version and
            // excludes waiting on the Lazy.
            watch.Stop();

            return new Measured(raw, new TaskVersionEvidence(version, raw.BlockedReason, fields, watch.Elapsed));
        }

        /// <summary>
        /// Probe vocabulary (measurement) to the contract vocabulary (TaskVersionEvidence).
        /// A state the probe does not report, or an unknown one, becomes Blocked with the
        /// probe's detail attached.
        /// </summary>
        private static Dictionary<string, TaskFieldMeasurement> Collapse(VersionMeasurement raw, GraphShape shape)
        {
            Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.Ordinal);
            // Leaf types are keyed by normalized path; a later node with the same path overwrites
            // an earlier one.
            foreach (ShapeNode node in shape.LeafNodes) { types[node.Norm] = node.Type; }

            Dictionary<string, TaskFieldMeasurement> result = new Dictionary<string, TaskFieldMeasurement>(StringComparer.Ordinal);
            // Every probe entry produces exactly one result keyed by its normalized path; paths
            // absent from the probe are absent from the result.
            foreach (NormMeasurement entry in raw.ByNorm.Values)
            {
                TaskFieldState state;
                string reason = entry.Detail;
                string twin = null;
                string boolean = null;

                switch (entry.State)
                {
                    case FieldState.Writable: state = TaskFieldState.Writable; break;
                    case FieldState.WritableNarrow: state = TaskFieldState.Narrow; break;
                    case FieldState.Unsafe: state = TaskFieldState.Unsafe; break;
                    case FieldState.Derived: state = TaskFieldState.Derived; break;
                    case FieldState.Count: state = TaskFieldState.Count; break;
                    case FieldState.Absent: state = TaskFieldState.Absent; break;
                    case FieldState.Blocked: state = TaskFieldState.Blocked; break;

                    // Classified from the graph: a boolean with a single integral raw twin
                    // is stored through that twin; the integral twin of a boolean is the
                    // on-disk encoding of that boolean; anything else in an alias group is
                    // unsafe.
                    case FieldState.Alias:
                        twin = RawTwinOf(entry, raw, types);
                        // An entry is either the boolean or its raw twin, never both: the boolean
                        // check only runs when no twin was found.
                        boolean = twin == null ? BooleanOf(entry, raw, types) : null;

                        if (twin != null) { state = TaskFieldState.Writable; reason = "stored through its raw twin " + twin; }
                        else if (boolean != null) { state = TaskFieldState.Derived; reason = "raw twin of " + boolean + ": the on-disk encoding of that boolean, not a field of its own"; }
                        else { state = TaskFieldState.Unsafe; reason = "alias group that is not a boolean and its raw twin: " + entry.Detail; }
                        break;

                    // Any probe state not listed above, including one added later, is reported as
                    // Blocked with the probe detail, so a new state never silently counts as
                    // writable.
                    default: state = TaskFieldState.Blocked; reason = "array positions under this path disagree: " + entry.Detail; break;
                }

                result[entry.Norm] = new TaskFieldMeasurement(
                    entry.Norm,
                    entry.Member,
                    state,
                    reason,
                    boolean,
                    twin,
                    // A reported conditional stop stays conditional only where the field
                    // would otherwise be writable; the rest are decided.
                    entry.Conditional && (state == TaskFieldState.Writable || state == TaskFieldState.Narrow));
            }

            return result;
        }

        /// <summary>Other = [raw] and that raw is changed only by this boolean.</summary>
        private static string RawTwinOf(NormMeasurement entry, VersionMeasurement raw, Dictionary<string, Type> types)
        {
            // A boolean qualifies only when its alias group holds exactly one other member and
            // that member is integral; wider groups fall through to Unsafe.
            if (!IsBoolean(entry.Norm, types) || entry.Others.Count != 1) { return null; }

            string candidate = entry.Others[0];
            if (!IsIntegral(candidate, types)) { return null; }

            NormMeasurement twin;
            // The pairing must hold from both sides: the candidate must itself be an Alias whose
            // only changer is this boolean, so a raw value also written by other fields is not
            // treated as a twin.
            if (!raw.ByNorm.TryGetValue(candidate, out twin)
                || twin.State != FieldState.Alias
                || twin.ChangedBy.Count != 1
                || !string.Equals(twin.ChangedBy[0], entry.Norm, StringComparison.Ordinal))
            {
                return null;
            }

            return candidate;
        }

        /// <summary>The boolean whose raw twin is this entry.</summary>
        private static string BooleanOf(NormMeasurement entry, VersionMeasurement raw, Dictionary<string, Type> types)
        {
            // The converse of RawTwinOf: this integral entry must be changed by exactly one field,
            // and that field must name this entry as its raw twin.
            if (!IsIntegral(entry.Norm, types) || entry.ChangedBy.Count != 1) { return null; }

            string candidate = entry.ChangedBy[0];
            NormMeasurement flag;
            if (!raw.ByNorm.TryGetValue(candidate, out flag)
                || !string.Equals(RawTwinOf(flag, raw, types), entry.Norm, StringComparison.Ordinal))
            {
                return null;
            }

            return candidate;
        }

        private static bool IsBoolean(string path, Dictionary<string, Type> types)
        {
            Type type;

            return types.TryGetValue(path, out type) && type == typeof(bool);
        }

        // SByte through UInt64; enums are excluded explicitly.
        private static bool IsIntegral(string path, Dictionary<string, Type> types)
        {
            Type type;
            // A path with no recorded leaf type counts as non-integral; enums are refused even
            // though their TypeCode falls in the integral range.
            if (!types.TryGetValue(path, out type) || type.IsEnum) { return false; }

            TypeCode code = System.Type.GetTypeCode(type);
            // The range relies on TypeCode ordering SByte, Byte, Int16, UInt16, Int32, UInt32,
            // Int64, UInt64; Boolean, Char and floating types fall outside it.
            return code >= TypeCode.SByte && code <= TypeCode.UInt64;
        }

        private sealed class Measured
        {
            public Measured(VersionMeasurement raw, TaskVersionEvidence evidence)
            {
                Raw = raw;
                Evidence = evidence;
            }

            public VersionMeasurement Raw { get; }

            public TaskVersionEvidence Evidence { get; }
        }
    }
}
