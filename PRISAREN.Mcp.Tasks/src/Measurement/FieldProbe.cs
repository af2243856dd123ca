/*
 * Measures, for one format version at a time, how each leaf member of a type's object graph is
 * carried by the reader and writer, using only write, read-back and byte comparison. Measure first
 * checks that the default graph round-trips, then Grow flips single zero bytes in a zero-padded
 * copy to find integer members whose change from 0 to 1 makes the reader consume more bytes, and
 * adopts each such change as a larger baseline. Each leaf of that grown baseline is then set to a
 * sentinel by Probe, and Classify maps the small and large outcomes to a FieldState. Leaves with
 * no effect are retried against a saturated baseline, and writable results are rechecked against
 * the default graph. The per-leaf results are finally grouped by normalized path into ByNorm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// Derives the write set of each version's reader by mutating one leaf member at
    /// a time and observing the bytes each write pass produces. Counts that decide
    /// whether another field exists or how many elements to allocate are found
    /// empirically.
    /// </summary>
    internal sealed class FieldProbe
    {
        /// <summary>
        /// Zero bytes appended after the current head when a byte is flipped, so a reader that
        /// starts consuming more (a count grown from 0 to 1) has room to read past the head;
        /// everything it reads there is zero.
        /// </summary>
        private const int Padding = 16384;

        /// <summary>
        /// Exposed so that ablation works on the exact leaf names the probe discovered.
        /// </summary>
        public GraphShape Shape => shape;

        private enum Outcome
        {
            /// <summary>The sentinel reads back and no other member changed.</summary>
            Clean,
            /// <summary>The sentinel reads back, but other members changed as well.</summary>
            Alias,
            /// <summary>The bytes changed but the member does not read the sentinel back.</summary>
            Mismatch,
            /// <summary>The written bytes equal the baseline. No information.</summary>
            Same,
            /// <summary>The writer threw.</summary>
            WriteThrows,
            /// <summary>The rewritten bytes did not parse back.</summary>
            ReadThrows
        }

        /// <summary>
        /// Result of one Probe call; Others is empty for Same, WriteThrows and ReadThrows, and
        /// Regions is computed only for Clean, keeping its default of 1 otherwise.
        /// </summary>
        private sealed class ProbeResult
        {
            public ProbeResult(Outcome outcome, string detail, IReadOnlyList<string> others, int regions = 1)
            {
                Outcome = outcome;
                Detail = detail;
                Others = others;
                Regions = regions;
            }

            public Outcome Outcome { get; }

            public string Detail { get; }

            public IReadOnlyList<string> Others { get; }

            /// <summary>How many separate regions of the output changed; -1 when the length changed.</summary>
            public int Regions { get; }
        }

        /// <summary>
        /// Probe rereads Bytes for every probe, so each probe mutates a fresh graph, and it diffs
        /// the read-back against Snapshot, which was taken from the graph read from these same
        /// bytes.
        /// </summary>
        private sealed class Baseline
        {
            public Baseline(byte[] bytes, Dictionary<string, object> snapshot)
            {
                Bytes = bytes;
                Snapshot = snapshot;
            }

            public byte[] Bytes { get; }

            public Dictionary<string, object> Snapshot { get; }
        }

        /// <summary>
        /// A leaf's classification held until MarkConditional sets Conditional and Measure adds the
        /// changedBy annotation; Others is normalized, de-duplicated and ordinally sorted through
        /// Norms.
        /// </summary>
        private sealed class Pending
        {
            public Pending(Leaf leaf, FieldState state, string detail, IEnumerable<string> others = null)
            {
                Leaf = leaf;
                State = state;
                Detail = detail;
                Others = others == null ? new string[0] : Norms(others);
            }

            public Leaf Leaf { get; }

            public FieldState State { get; }

            public string Detail { get; }

            public string[] Others { get; }

            public bool Conditional { get; set; }
        }

        private readonly ParserAccess parser;
        private readonly GraphShape shape;

        public FieldProbe(Type type)
        {
            parser = new ParserAccess(type);
            shape = GraphShape.Build(type);
        }

        /// <summary>
        /// Sorting with the ordinal comparer makes the output order independent of culture and of
        /// the order in which paths were collected.
        /// </summary>
        private static string[] Norms(IEnumerable<string> paths) =>
            paths.Select(GraphShape.Normalize).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Any failure to round-trip the default or grown graph blocks the whole version; otherwise
        /// every leaf in the grown graph is probed, and shape leaves the grown graph never reaches
        /// are added afterwards as Absent.
        /// </summary>
        public VersionMeasurement Measure(int version)
        {
            VersionMeasurement result = new VersionMeasurement(version);

            byte[] defaults;
            try
            {
                // The default graph must survive write, read and rewrite with identical bytes,
                // since every later comparison treats a byte difference as caused by the probed
                // member.
                defaults = parser.Write(version, parser.NewGraph());
                object back = parser.ReadExactly(version, defaults);
                if (!SameBytes(parser.Write(version, back), defaults))
                    throw new InvalidDataException("Rewriting the read-back default graph produced different bytes.");
            }
            catch (Exception ex)
            {
                Block(result, "default graph does not round-trip standalone: " + Describe(ex));
                return result;
            }

            result.DefaultGraphBytes = defaults.Length;

            HashSet<string> counts = new HashSet<string>(StringComparer.Ordinal);
            // Grow returns the grown bytes, fills counts with the members that grew the graph, and
            // reports in reached the members a single flipped byte changed without growing it.
            byte[] grown = Grow(version, defaults, counts, result.Notes, out HashSet<string> reached);
            result.GrownGraphBytes = grown.Length;
            result.CountPaths.AddRange(counts.OrderBy(p => p, StringComparer.Ordinal));

            Baseline baseline;
            try
            {
                object graph = parser.ReadExactly(version, grown);
                byte[] bytes = parser.Write(version, graph);
                if (!SameBytes(bytes, grown))
                    throw new InvalidDataException(
                        "Rewriting the grown graph differs from the bytes it was read from (first difference at " +
                        FirstDifference(grown, bytes) + ").");
                // The snapshot is taken from the graph read from the grown bytes, which is the
                // same state Probe starts from when it rereads baseline.Bytes.
                baseline = new Baseline(grown, shape.Snapshot(graph));
            }
            catch (Exception ex)
            {
                Block(result, "grown graph does not round-trip standalone: " + Describe(ex));
                return result;
            }

            // May be null, and the retry for unaffected leaves is then skipped.
            Baseline baselineMax = BuildSaturatedBaseline(version, baseline, counts, result.Notes);

            // Probe addresses leaves by their index in this list, so it relies on shape.Leaves
            // returning the same order each time the same bytes are read.
            List<Leaf> leaves = shape.Leaves(parser.ReadExactly(version, baseline.Bytes));

            Dictionary<string, HashSet<string>> changedBy = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            List<Pending> pending = new List<Pending>();

            for (int i = 0; i < leaves.Count; i++)
            {
                Leaf leaf = leaves[i];
                object[] sentinels = Sentinels(leaf.Node.Type);
                if (sentinels.Length == 0)
                {
                    pending.Add(new Pending(leaf, FieldState.Blocked, "no sentinel for type " + leaf.Node.Type.Name));
                    continue;
                }

                // A count leaf is probed only with its first sentinel, untoggled; if the bytes
                // stay the same, the writer ignores the member's value, so it is reported as
                // Derived rather than Count.
                if (counts.Contains(leaf.Path))
                {
                    ProbeResult got = Probe(version, baseline, i, sentinels[0]);
                    pending.Add(got.Outcome == Outcome.Same
                        ? new Pending(leaf, FieldState.Derived,
                            "mirror of a count: the reader assigns it, the writer takes the count from elsewhere")
                        : new Pending(leaf, FieldState.Count,
                            ("count/presence gate; sentinel " + sentinels[0] + ": " + got.Outcome + " " + got.Detail).TrimEnd()));
                    continue;
                }

                // Toggle matters only for booleans: a baseline of true becomes the sentinel false,
                // so the probe always changes the value; other types use the sentinel as given.
                ProbeResult small = Probe(version, baseline, i, Toggle(sentinels[0], baseline.Snapshot[leaf.Path]));
                // Types with a single sentinel (bool and enums) reuse the small result as the
                // large one.
                ProbeResult large = sentinels.Length > 1 ? Probe(version, baseline, i, sentinels[1]) : small;

                // Inverts the probe results: for every other path a probe changed, changedBy
                // records which probed leaves caused it, and Measure later appends that list to
                // the changed path's detail.
                foreach (string other in small.Others.Concat(large.Others))
                {
                    HashSet<string> set;
                    if (!changedBy.TryGetValue(other, out set))
                        changedBy[other] = set = new HashSet<string>(StringComparer.Ordinal);
                    set.Add(leaf.Path);
                }

                bool saturated = false;
                // Only when neither sentinel changed the grown bytes is the saturated baseline
                // tried; if it shows an effect, its results replace both probe results.
                if (small.Outcome == Outcome.Same && large.Outcome == Outcome.Same)
                {
                    // No effect on the grown graph: retry against the saturated graph.
                    if (baselineMax != null)
                    {
                        ProbeResult hiSmall = Probe(version, baselineMax, i, Toggle(sentinels[0], baselineMax.Snapshot[leaf.Path]));
                        ProbeResult hiLarge = sentinels.Length > 1 ? Probe(version, baselineMax, i, sentinels[1]) : hiSmall;
                        if (hiSmall.Outcome != Outcome.Same || hiLarge.Outcome != Outcome.Same)
                        {
                            small = hiSmall;
                            large = hiLarge;
                            saturated = true;
                        }
                    }

                    if (!saturated)
                    {
                        // Unchanged either way: derived if the reader assigns the
                        // member, absent otherwise.
                        if (reached.Contains(leaf.Path) || !Equals(baseline.Snapshot[leaf.Path], leaf.Node.CtorDefault))
                            pending.Add(new Pending(leaf, FieldState.Derived,
                                "bytes unchanged by a sentinel, but the reader assigns this member"));
                        else
                            pending.Add(new Pending(leaf, FieldState.Absent, "bytes unchanged; no layout byte reaches it"));
                        continue;
                    }
                }

                (FieldState State, string Detail) pair = Classify(small, large);
                // A leaf that is writable only in the saturated graph depends on some other member
                // being non-zero, so it is downgraded to Alias.
                if (saturated && (pair.State == FieldState.Writable || pair.State == FieldState.WritableNarrow))
                {
                    // Reached only in the saturated graph: the write depends on
                    // another member being set.
                    pair = (FieldState.Alias,
                        ("written only while a partner member is set; " + pair.Detail).TrimEnd(' ', ';'));
                }
                pending.Add(new Pending(leaf, pair.State, pair.Detail, small.Others.Concat(large.Others)));
            }

            // Runs after every leaf is classified, because it only updates Pending entries already
            // marked Writable, WritableNarrow or Alias.
            MarkConditional(version, defaults, pending, result.Notes);

            foreach (Pending p in pending)
            {
                Leaf leaf = p.Leaf;
                string detail = p.Detail;
                string[] who = new string[0];
                HashSet<string> set;
                if (changedBy.TryGetValue(leaf.Path, out set))
                {
                    who = Norms(set);
                    detail = (detail + " [also changed by: " + string.Join(", ", who) + "]").Trim();
                }
                result.Leaves.Add(new LeafMeasurement(leaf.Path, leaf.Norm, GraphShape.TopMember(leaf.Path),
                    p.State, detail, p.Others, who, p.Conditional));
            }

            // Leaves the grown graph never reaches are Absent without probing.
            HashSet<string> measured = new HashSet<string>(result.Leaves.Select(l => l.Norm), StringComparer.Ordinal);
            foreach (ShapeNode node in shape.LeafNodes)
            {
                if (measured.Contains(node.Norm))
                    continue;

                result.Leaves.Add(new LeafMeasurement(node.Norm, node.Norm, GraphShape.TopMember(node.Norm),
                    FieldState.Absent, "unreached: no count on this version makes the reader allocate it", null, null, false));
            }

            Aggregate(result);
            return result;
        }

        /// <summary>
        /// Retests every leaf classified writable, narrow or alias against the
        /// default graph, and marks it conditional when its sentinel leaves the
        /// bytes unchanged there.
        /// </summary>
        private void MarkConditional(int version, byte[] defaultBytes, List<Pending> pending, List<string> notes)
        {
            // The default graph is read again so that leaves are indexed as they appear there; a
            // leaf that exists only in the grown graph is missing from byPath and keeps
            // Conditional false.
            Baseline baseline;
            Dictionary<string, int> byPath = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                object graph = parser.ReadExactly(version, defaultBytes);
                baseline = new Baseline(defaultBytes, shape.Snapshot(graph));
                List<Leaf> leaves = shape.Leaves(graph);
                for (int i = 0; i < leaves.Count; i++)
                    byPath[leaves[i].Path] = i;
            }
            catch (Exception ex)
            {
                notes.Add("default-graph baseline unavailable: " + Describe(ex));
                return;
            }

            foreach (Pending p in pending)
            {
                if (p.State != FieldState.Writable && p.State != FieldState.WritableNarrow && p.State != FieldState.Alias)
                    continue;

                int at;
                if (!byPath.TryGetValue(p.Leaf.Path, out at))
                    continue;

                object[] sentinels = Sentinels(p.Leaf.Node.Type);
                if (sentinels.Length == 0)
                    continue;

                // Only the toggled first sentinel is used; an outcome of Same means the member is
                // written only once some count or other member has been grown, so it is marked
                // conditional.
                ProbeResult got = Probe(version, baseline, at, Toggle(sentinels[0], baseline.Snapshot[p.Leaf.Path]));
                p.Conditional = got.Outcome == Outcome.Same;
            }
        }

        /// <summary>
        /// Every leaf node of the shape is reported as Blocked with the same reason, so a blocked
        /// version still has one entry per leaf and a full ByNorm.
        /// </summary>
        private void Block(VersionMeasurement result, string reason)
        {
            result.BlockedReason = reason;
            foreach (ShapeNode node in shape.LeafNodes)
                result.Leaves.Add(new LeafMeasurement(node.Norm, node.Norm, GraphShape.TopMember(node.Norm),
                    FieldState.Blocked, reason, null, null, false));
            Aggregate(result);
        }

        /// <summary>
        /// Groups leaves by normalized path: one shared state keeps that state with the first
        /// leaf's detail, while mixed states get a null state and a detail such as "Writable x2
        /// (e.g. path: detail); Alias x1 (e.g. ...)"; the group is conditional if any leaf in it
        /// is.
        /// </summary>
        private static void Aggregate(VersionMeasurement result)
        {
            foreach (IGrouping<string, LeafMeasurement> group in result.Leaves.GroupBy(l => l.Norm, StringComparer.Ordinal))
            {
                List<FieldState> states = group.Select(l => l.State).Distinct().ToList();
                LeafMeasurement first = group.First();
                string[] others = Norms(group.SelectMany(l => l.Others));
                string[] by = Norms(group.SelectMany(l => l.ChangedBy));

                result.ByNorm[group.Key] = states.Count == 1
                    ? new NormMeasurement(group.Key, first.Member, states[0], first.Detail, others, by,
                        group.Any(l => l.Conditional))
                    : new NormMeasurement(group.Key, first.Member, null,
                        string.Join("; ", group.GroupBy(l => l.State).Select(g =>
                            g.Key + " x" + g.Count() + " (e.g. " + g.First().Path + ": " + g.First().Detail + ")")),
                        others, by, group.Any(l => l.Conditional));
            }
        }

        /// <summary>
        /// The small result takes precedence: a throw, mismatch or alias there decides the state.
        /// When small left the bytes unchanged, the large result takes its place, so only a clean
        /// small result lets the large result decide.
        /// </summary>
        private static (FieldState State, string Detail) Classify(ProbeResult small, ProbeResult large)
        {
            if (small.Outcome == Outcome.Same)
                small = large;

            switch (small.Outcome)
            {
                case Outcome.WriteThrows:
                    return (FieldState.Blocked, "write throws: " + small.Detail);
                case Outcome.ReadThrows:
                    return (FieldState.Blocked, "read-back throws: " + small.Detail);
                case Outcome.Mismatch:
                    return (FieldState.Unsafe, small.Detail);
                case Outcome.Alias:
                    return (FieldState.Alias, "changes together with: " + string.Join(", ",
                        small.Others.Select(GraphShape.Normalize).Distinct()));
            }

            switch (large.Outcome)
            {
                case Outcome.Clean:
                    // Regions is -1 when the length changed, so the detail is empty only when both
                    // probes changed a single contiguous run of bytes at the same length.
                    return (FieldState.Writable, small.Regions == 1 && large.Regions == 1
                        ? string.Empty
                        : "bytes changed in " + Math.Max(small.Regions, large.Regions) + " regions (or the length changed)");
                case Outcome.Alias:
                    return (FieldState.Alias, "changes together with: " + string.Join(", ",
                        large.Others.Select(GraphShape.Normalize).Distinct()));
                case Outcome.WriteThrows:
                    // The writer accepted the small sentinel but threw on the large one, so only a
                    // narrower value range is writable.
                    return (FieldState.WritableNarrow, "large sentinel rejected by the writer: " + large.Detail);
                case Outcome.ReadThrows:
                    return (FieldState.Unsafe, "large sentinel written, read-back throws: " + large.Detail);
                case Outcome.Mismatch:
                    return (FieldState.Unsafe, "large sentinel: " + large.Detail);
                default:
                    // Reached when the small sentinel changed the bytes cleanly but the large one
                    // left them equal to the baseline.
                    return (FieldState.Unsafe, "large sentinel leaves the bytes unchanged (dropped)");
            }
        }

        /// <summary>
        /// Reads a fresh graph from the baseline bytes, sets the one leaf, and escalates through
        /// write, byte comparison, read-back and snapshot diff; the first step that fails or shows
        /// no change decides the outcome.
        /// </summary>
        private ProbeResult Probe(int version, Baseline baseline, int leafIndex, object sentinel)
        {
            object graph = parser.ReadExactly(version, baseline.Bytes);
            Leaf leaf = shape.Leaves(graph)[leafIndex];
            leaf.Set(sentinel);

            byte[] bytes;
            try
            {
                bytes = parser.Write(version, graph);
            }
            catch (Exception ex)
            {
                return new ProbeResult(Outcome.WriteThrows, Describe(ex), new string[0]);
            }

            // Identical bytes mean the writer ignored the new value, and no read-back is
            // attempted.
            if (SameBytes(bytes, baseline.Bytes))
                return new ProbeResult(Outcome.Same, string.Empty, new string[0]);

            Dictionary<string, object> after;
            try
            {
                after = shape.Snapshot(parser.ReadExactly(version, bytes));
            }
            catch (Exception ex)
            {
                return new ProbeResult(Outcome.ReadThrows, Describe(ex), new string[0]);
            }

            // The probed leaf's own path is excluded, so others holds only collateral changes.
            List<string> others = GraphShape.Diff(baseline.Snapshot, after).Where(p => p != leaf.Path).ToList();

            object read;
            // Equals compares boxed values, so the read-back must have the same runtime type as
            // the sentinel; an int 7 does not equal a long 7.
            bool applied = after.TryGetValue(leaf.Path, out read) && Equals(read, sentinel);
            if (!applied)
            {
                // At most four other paths are listed, normalized and de-duplicated, with ", ..."
                // when there were more than four.
                string also = others.Count == 0 ? string.Empty
                    : "; also changed: " + string.Join(", ", others.Take(4).Select(GraphShape.Normalize).Distinct()) +
                      (others.Count > 4 ? ", ..." : string.Empty);

                return new ProbeResult(Outcome.Mismatch, "wrote " + Format(sentinel) + ", read back " + Format(read) + also, others);
            }

            if (others.Count != 0)
                return new ProbeResult(Outcome.Alias, string.Empty, others);

            return new ProbeResult(Outcome.Clean, string.Empty, others, ChangedRegions(baseline.Bytes, bytes));
        }

        /// <summary>
        /// A baseline with every non-count leaf set to its saturated value, or null
        /// when that graph is not a write/read fixpoint.
        /// </summary>
        private Baseline BuildSaturatedBaseline(int version, Baseline zero, HashSet<string> counts, List<string> notes)
        {
            // Count leaves are skipped so the element structure stays that of the grown graph;
            // each other leaf gets the value 1 from Saturated where its type has one.
            try
            {
                object graph = parser.ReadExactly(version, zero.Bytes);
                foreach (Leaf leaf in shape.Leaves(graph))
                {
                    if (counts.Contains(leaf.Path))
                        continue;

                    object big = Saturated(leaf.Node.Type);
                    if (big != null)
                        leaf.Set(big);
                }

                byte[] bytes = parser.Write(version, graph);
                object back = parser.ReadExactly(version, bytes);
                // The saturated graph is accepted only if rewriting the graph read from its bytes
                // reproduces those bytes; otherwise a note is added and null is returned.
                if (!SameBytes(parser.Write(version, back), bytes))
                    throw new InvalidDataException("saturated graph is not a write/read fixpoint");

                return new Baseline(bytes, shape.Snapshot(back));
            }
            catch (Exception ex)
            {
                notes.Add("saturated baseline unavailable: " + Describe(ex));
                return null;
            }
        }

        /// <summary>
        /// Grows the graph by setting single zero bytes to 1 and keeping each change
        /// that makes the reader consume more bytes through a member going from 0 to
        /// 1; those members are recorded as counts. When no single byte grows it,
        /// pairs of gates are tried. Also collects the members a single byte reaches
        /// without growing the graph.
        /// </summary>
        private byte[] Grow(int version, byte[] start, HashSet<string> counts, List<string> notes, out HashSet<string> reached)
        {
            // Each pass flips one zero byte at a time, and current.Length is re-evaluated in the
            // inner loop, so a pass continues into bytes it has just adopted. The outer loop
            // repeats until a full pass finds neither a single byte nor a pair that grows the
            // graph.
            byte[] current = start;

            for (; ;)
            {
                bool grew = false;

                Dictionary<string, object> before = shape.Snapshot(parser.ReadExactly(version, current));

                for (int at = 0; at < current.Length; at++)
                {
                    if (current[at] != 0)
                        continue;

                    byte[] bytes = Padded(current, at, -1);
                    // Read, unlike ReadExactly, reports how many bytes it consumed, which lets it
                    // read from the padded buffer.
                    object after = TryRead(version, bytes, out int used);
                    if (after == null || used <= current.Length)
                        continue;

                    Dictionary<string, object> snapshot = shape.Snapshot(after);
                    List<string> changed = Gates(before, snapshot);
                    if (changed.Count == 0)
                        continue;

                    // Example: with a 10-byte head, if flipping byte 4 makes the reader consume 22
                    // bytes and some integer member go from 0 to 1, the first 22 bytes of the
                    // padded buffer (the old head with byte 4 set, then 12 zeros) become the new
                    // head.
                    current = Head(bytes, used);
                    counts.UnionWith(changed);
                    before = snapshot;
                    grew = true;
                }

                if (grew)
                    continue;

                // reached is reassigned on every pass that gets this far, so the caller sees only
                // the set from the final, non-growing pass.
                reached = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, object> floor = shape.Snapshot(parser.ReadExactly(version, current));
                List<(int At, string Gate)> alone = new List<(int At, string Gate)>();
                for (int at = 0; at < current.Length; at++)
                {
                    if (current[at] != 0)
                        continue;

                    object after = TryRead(version, Padded(current, at, -1), out int used);
                    // Only flips the reader consumes exactly the current length for are kept;
                    // these reach members without growing the graph.
                    if (after == null || used != current.Length)
                        continue;

                    Dictionary<string, object> snapshot = shape.Snapshot(after);
                    List<string> changed = GraphShape.Diff(floor, snapshot);
                    reached.UnionWith(changed);

                    List<string> gates = Gates(floor, snapshot);
                    // A flip that changed exactly one member, where that member is an int gate
                    // going from 0 to 1, is a candidate for pairing.
                    if (changed.Count == 1 && gates.Count == 1 && floor[gates[0]] is int)
                        alone.Add((at, gates[0]));
                }

                bool done = false;
                for (int i = 0; i < alone.Count && !done; i++)
                {
                    for (int j = i + 1; j < alone.Count; j++)
                    {
                        // Sets both candidate bytes together; the first pair that makes the reader
                        // consume more is adopted, and the outer loop restarts with single-byte
                        // growth.
                        byte[] bytes = Padded(current, alone[i].At, alone[j].At);
                        if (TryRead(version, bytes, out int used) == null || used <= current.Length)
                            continue;

                        // Two single-byte gates, neither sufficient alone: the pair
                        // is found by search.
                        current = Head(bytes, used);
                        counts.Add(alone[i].Gate);
                        counts.Add(alone[j].Gate);
                        notes.Add("paired gate: " + alone[i].Gate + " x " + alone[j].Gate);
                        done = true;
                        break;
                    }
                }

                if (!done)
                    break;
            }

            return current;
        }

        /// <summary>
        /// Returns the integer members (int, uint, short, ushort, byte, sbyte or long) that were 0
        /// before and exactly 1 after; for example, 0 to 1 is a gate but 0 to 2 is not. Keys ending
        /// in "#len" are skipped.
        /// </summary>
        private static List<string> Gates(Dictionary<string, object> before, Dictionary<string, object> after)
        {
            List<string> gates = new List<string>();
            foreach (KeyValuePair<string, object> pair in before)
            {
                if (pair.Key.EndsWith("#len", StringComparison.Ordinal)) continue;
                object current = pair.Value;
                if (!(current is int || current is uint || current is short || current is ushort || current is byte || current is sbyte || current is long)) continue;
                if (Convert.ToInt64(current) != 0L) continue;

                object now;
                if (!after.TryGetValue(pair.Key, out now) || now == null) continue;
                if (Convert.ToInt64(now) == 1L) gates.Add(pair.Key);
            }
            return gates;
        }

        /// <summary>
        /// first must lie inside head; second is -1 when only one byte is flipped, as in both
        /// single-byte passes of Grow.
        /// </summary>
        private static byte[] Padded(byte[] head, int first, int second)
        {
            byte[] bytes = new byte[head.Length + Padding];
            head.CopyTo(bytes, 0);
            bytes[first] = 1;
            if (second >= 0)
                bytes[second] = 1;
            return bytes;
        }

        /// <summary>
        /// Any exception becomes a null result with consumed set to -1, so callers test for null
        /// before looking at the count.
        /// </summary>
        private object TryRead(int version, byte[] bytes, out int consumed)
        {
            try
            {
                return parser.Read(version, bytes, out consumed);
            }
            catch (Exception)
            {
                consumed = -1;
                return null;
            }
        }

        /// <summary>
        /// The first sentinel is a small value (7) and the second a multi-byte pattern, so a member
        /// the writer stores in fewer bytes than its type keeps the small value but truncates the
        /// large one. Bool and enum types get a single sentinel, and types not listed get none,
        /// which makes Measure report the leaf as Blocked.
        /// </summary>
        private static object[] Sentinels(Type type)
        {
            if (type.IsEnum)
                return new object[] { Enum.ToObject(type, 7) };

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return new object[] { true };
                case TypeCode.Byte:
                    return new object[] { (byte)7, (byte)0xA5 };
                case TypeCode.SByte:
                    return new object[] { (sbyte)7, (sbyte)-0x5B };
                case TypeCode.Int16:
                    return new object[] { (short)7, (short)0x1234 };
                case TypeCode.UInt16:
                    return new object[] { (ushort)7, (ushort)0x1234 };
                case TypeCode.Int32:
                    return new object[] { 7, 0x12345678 };
                case TypeCode.UInt32:
                    return new object[] { 7u, 0x12345678u };
                case TypeCode.Int64:
                    return new object[] { 7L, 0x0123456789ABCDEFL };
                case TypeCode.UInt64:
                    return new object[] { 7UL, 0x0123456789ABCDEFUL };
                case TypeCode.Single:
                    return new object[] { 7.25f, 123456.789f };
                case TypeCode.Double:
                    return new object[] { 7.25, 123456.789 };
                case TypeCode.Char:
                    // The second char sentinel is a code point above 0xFF.
                    return new object[] { '\u0007', '\u4E2D' };
                default:
                    return new object[0];
            }
        }

        /// <summary>
        /// Returns the sentinel unchanged unless both values are bool, in which case the negated
        /// baseline value is returned so the probe never writes the value already present.
        /// </summary>
        private static object Toggle(object sentinel, object baselineValue)
        {
            if (sentinel is bool && baselineValue is bool)
                return !(bool)baselineValue;

            return sentinel;
        }

        /// <summary>
        /// The value 1 for a leaf type, or null where the type has none.
        /// </summary>
        private static object Saturated(Type type)
        {
            // An enum gets the underlying value 1 whether or not the enum defines a member with
            // that value.
            if (type.IsEnum)
                return Enum.ToObject(type, 1);

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return true;
                case TypeCode.Byte: return (byte)1;
                case TypeCode.SByte: return (sbyte)1;
                case TypeCode.Int16: return (short)1;
                case TypeCode.UInt16: return (ushort)1;
                case TypeCode.Int32: return 1;
                case TypeCode.UInt32: return 1u;
                case TypeCode.Int64: return 1L;
                case TypeCode.UInt64: return 1UL;
                case TypeCode.Single: return 1f;
                case TypeCode.Double: return 1d;
                case TypeCode.Char: return '\x1';
                default: return null;
            }
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // A length difference alone makes the arrays unequal; otherwise they are compared byte
            // by byte.
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// length must not exceed source.Length; Grow passes the consumed count, which lies within
        /// the padded buffer.
        /// </summary>
        private static byte[] Head(byte[] source, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(source, result, length);
            return result;
        }

        /// <summary>The number of separate regions in which two equal-length byte arrays differ, or -1 when their lengths differ.</summary>
        private static int ChangedRegions(byte[] before, byte[] after)
        {
            // With different lengths there is no byte-by-byte alignment, so -1 is returned and
            // Classify reports it as the length having changed.
            if (before.Length != after.Length)
                return -1;

            // Counts maximal runs of differing bytes: before 00 11 22 33 and after 01 11 23 34
            // differ at indexes 0, 2 and 3, which are two runs, so the result is 2.
            int regions = 0;
            bool inside = false;
            for (int i = 0; i < before.Length; i++)
            {
                bool differs = before[i] != after[i];
                if (differs && !inside)
                    regions++;
                inside = differs;
            }
            return regions;
        }

        /// <summary>
        /// Returns the first differing index or, when one array is a prefix of the other (or both
        /// are equal), the shorter length.
        /// </summary>
        private static int FirstDifference(byte[] a, byte[] b)
        {
            int length = Math.Min(a.Length, b.Length);
            for (int i = 0; i < length; i++)
            {
                if (a[i] != b[i])
                    return i;
            }
            return length;
        }

        private static string Format(object value)
        {
            if (value == null)
                return "null";
            // Chars are shown as U+ followed by four hex digits, for example U+0007, so control
            // characters stay readable in details.
            if (value is char)
                return "U+" + ((int)(char)value).ToString("X4");
            IFormattable f = value as IFormattable;
            // The invariant culture keeps details independent of locale; 7.25 always prints with a
            // dot.
            if (f != null)
                return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString() ?? string.Empty;
        }

        private static string Describe(Exception ex)
        {
            // Line breaks are flattened to spaces, and messages longer than 160 characters are cut
            // at 160 with "..." appended, so each detail stays on one line.
            string message = ex.Message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            return ex.GetType().Name + ": " + (message.Length > 160 ? message.Substring(0, 160) + "..." : message);
        }
    }
}
