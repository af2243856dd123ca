/*
 * Classifies every leaf member of the tasks.ATaskTemplFixedData graph, for one version at a time,
 * by whether a value set on it survives the real writer and then the reader. Measure first checks
 * that a default graph round-trips. It then grows that graph byte by byte until count gates
 * allocate their collections, repairs it to a write/read fixpoint, and builds saturated and
 * flagged baselines from that zero baseline. Leaves are probed in parallel: a sentinel is set, the
 * graph is written and re-read, and Classify turns the outcome into a FieldState. Flagged-only
 * probes, revisits and a conditional check refine those verdicts before Aggregate folds them per
 * norm. Each worker thread keeps one reusable graph per baseline, and each probe restores the
 * member it changed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// Per-member measurement of the graph root, against the real
    /// <c>tasks.ATaskTemplFixedData</c> reader and writer.
    /// </summary>
    internal sealed class RootProbe
    {
        /// <summary>
        /// Raw result of one sentinel probe. Same means the written bytes equal the baseline. Clean
        /// means only the probed member changed on read-back, and Alias means other members changed
        /// too. Mismatch means the sentinel did not read back, and the two Throws values name which
        /// half of the round trip failed.
        /// </summary>
        private enum Outcome { Clean, Alias, Mismatch, Same, WriteThrows, ReadThrows }

        /// <summary>
        /// One Probe outcome. Others lists the raw paths that changed besides the probed one.
        /// Regions carries the ChangedRegions count for Clean results and keeps its default of 1
        /// for every other outcome.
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
            public int Regions { get; }
        }
        /// <summary>
        /// A written byte image paired with the snapshot of the graph read back from those bytes.
        /// Probe compares against both, so each pair must come from the same round trip.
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
        /// A leaf's verdict before aggregation. Others is normalized, deduplicated and sorted
        /// ordinally, so equal sets print alike. Conditional is the only mutable part and is set
        /// later by the alternate-baseline probes and by MarkConditional.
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

        /// <summary>
        /// Keys dictionaries by instance identity, so each Baseline object gets its own reusable
        /// graph even when two of them hold equal bytes. RuntimeHelpers.GetHashCode supplies the
        /// identity hash that matches ReferenceEquals.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
            public bool Equals(T x, T y) => ReferenceEquals(x, y);
            public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>A reader-produced graph with its leaves already resolved, reused
        /// by one thread for every probe at its baseline.</summary>
        private sealed class Reusable
        {
            public Reusable(object graph, List<Leaf> leaves)
            {
                Graph = graph;
                Leaves = leaves;
            }

            public object Graph { get; }
            public List<Leaf> Leaves { get; }
        }

        /// <summary>Sets the changed members of a graph back to their read-back values.</summary>
        private static class GraphRepair
        {
            /// <summary>
            /// Visits the changed paths in ordinal order. Paths ending in "#null" are skipped. A
            /// "#len" path passes its collection and the read-back count to GraphNavigate.Truncate,
            /// but only when that count is an int. Every other path gets its read-back value
            /// through GraphNavigate.SetScalar. Only paths whose navigate call returns true are
            /// reported, so an empty list tells RepairToFixpoint that nothing could be moved back.
            /// </summary>
            public static List<string> Apply(object graph, Dictionary<string, object> after, List<string> changed)
            {
                List<string> repaired = new List<string>();
                foreach (string path in changed.OrderBy(p => p, StringComparer.Ordinal))
                {
                    if (path.EndsWith("#null", StringComparison.Ordinal)) continue;

                    if (path.EndsWith("#len", StringComparison.Ordinal))
                    {
                        // Strips the suffix, so "A.B#len" becomes the collection path "A.B" that
                        // Truncate works on.
                        string collection = path.Substring(0, path.Length - "#len".Length);
                        if (after.TryGetValue(path, out object value) && value is int count)
                        {
                            if (GraphNavigate.Truncate(graph, collection, count)) repaired.Add(path);
                        }
                    }
                    else if (after.TryGetValue(path, out object value) && GraphNavigate.SetScalar(graph, path, value))
                    {
                        repaired.Add(path);
                    }
                }

                return repaired;
            }
        }


        /// <summary>
        /// Number of zero bytes appended after the head for a trial read, giving a reader that
        /// allocates a larger collection bytes to consume. A read that needs more than this throws,
        /// and TryRead then reports no growth.
        /// </summary>
        private const int Padding = 16384;

        private readonly ParserAccess _access;
        private readonly GraphShape _shape;
        /// <summary>
        /// Predicate on normalized paths. An excluded norm is skipped by every probe, by the
        /// per-struct progress counts and by the final result. The default excludes nothing.
        /// </summary>
        private readonly Func<string, bool> _isExcluded;
        private readonly Action<int, string> _progress;
        private readonly string _dumpDirectory;

        /// <summary>Grown gates the writer drops per version, one list per repair round.</summary>
        public ConcurrentDictionary<int, List<IReadOnlyList<string>>> DroppedGateRounds { get; }
            = new ConcurrentDictionary<int, List<IReadOnlyList<string>>>();

        /// <summary>
        /// The parser access and the shape are both built from the same type, so leaf paths and
        /// written bytes describe one layout.
        /// </summary>
        public RootProbe(Func<string, bool> isExcluded = null, Action<int, string> progress = null, string dumpDirectory = null)
        {
            _access = new ParserAccess(typeof(tasks.ATaskTemplFixedData));
            _shape = GraphShape.Build(typeof(tasks.ATaskTemplFixedData));
            _isExcluded = isExcluded ?? (_ => false);
            _progress = progress;
            _dumpDirectory = dumpDirectory;
        }

        public GraphShape Shape => _shape;

        private void Progress(int version, string message)
        {
            _progress?.Invoke(version, message);
        }

        /// <summary>
        /// Diagnostic files are written only when a dump directory was supplied; otherwise the call
        /// does nothing.
        /// </summary>
        private void Dump(string file, string text)
        {
            if (_dumpDirectory == null) return;
            File.WriteAllText(Path.Combine(_dumpDirectory, file), text);
        }

        /// <summary>
        /// Maps raw paths to their normalized form, drops duplicates and sorts ordinally, so raw
        /// paths that normalize alike collapse to one entry.
        /// </summary>
        private static string[] Norms(IEnumerable<string> paths)
        {
            return paths.Select(GraphShape.Normalize).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Runs the whole measurement for one version. When the default or the grown graph fails
        /// its standalone round trip, the method returns early with every non-excluded leaf marked
        /// Blocked and the reason recorded.
        /// </summary>
        public VersionMeasurement Measure(int version)
        {
            var clock = Stopwatch.StartNew();
            Progress(version, "measure started");
            VersionMeasurement result = new VersionMeasurement(version);
            byte[] defaultBytes;
            try
            {
                // The default graph must be a fixpoint on its own: written, read back exactly and
                // rewritten to identical bytes. Otherwise no later byte change could be attributed
                // to a sentinel.
                defaultBytes = _access.Write(version, _access.NewGraph());
                object read = _access.ReadExactly(version, defaultBytes);
                if (!SameBytes(_access.Write(version, read), defaultBytes))
                    throw new InvalidDataException("Rewriting the read-back default graph produced different bytes.");
            }
            catch (Exception ex)
            {
                Block(result, "default graph does not round-trip standalone: " + Describe(ex));
                return result;
            }

            result.DefaultGraphBytes = defaultBytes.Length;

            HashSet<string> counts = new HashSet<string>(StringComparer.Ordinal);
            // Grow adds every count gate it raises to counts. Through reached it reports the paths
            // that a single zero-byte toggle changes on the settled bytes. ProbeLeaf uses both
            // sets.
            byte[] grownBytes = Grow(version, defaultBytes, counts, result.Notes, out HashSet<string> reached);
            Progress(version, string.Format(CultureInfo.InvariantCulture,
                "grow done in {0} (default {1} bytes, grown {2} bytes, {3} gates)",
                clock.Elapsed, defaultBytes.Length, grownBytes.Length, counts.Count));
            List<List<string>> dropped = new List<List<string>>();
            Baseline zero;
            try
            {
                // The grown bytes may not rewrite identically. RepairToFixpoint sets members back
                // to their read-back values and records, round by round, which grown gates the
                // writer drops. The Baseline it returns is the zero baseline for every later
                // probe.
                zero = RepairToFixpoint(version, grownBytes, dropped, result);
                grownBytes = zero.Bytes;
            }
            catch (Exception ex)
            {
                Block(result, "grown graph does not round-trip standalone: " + Describe(ex));
                return result;
            }

            result.GrownGraphBytes = grownBytes.Length;
            result.CountPaths.AddRange(counts.OrderBy(p => p, StringComparer.Ordinal));
            // droppedGates is the flattened list in round order. DroppedGateRounds stores a copy
            // of each round under this version so callers can inspect it after Measure returns.
            List<string> droppedGates = dropped.SelectMany(r => r).ToList();
            DroppedGateRounds[version] = dropped.Select(r => (IReadOnlyList<string>)r.ToList()).ToList();
            if (droppedGates.Count > 0)
                result.Notes.Add("grown gates dropped for a write/read fixpoint (writer does not store them with every flag at default; they are re-measured through a second-chance baseline when one builds): " + string.Join(", ", droppedGates));

            // Either alternate baseline is null when it fails to build, and the probes skip a null
            // one. The saturated baseline is built first, so it sees only the gates found so far;
            // the growth inside BuildFlaggedBaseline adds further gates to the shared counts set.
            Baseline saturated = BuildSaturatedBaseline(version, zero, counts, result.Notes);
            Baseline flagged = BuildFlaggedBaseline(version, zero, counts, droppedGates, result.Notes);

            // Evaluation is parallel: one reusable graph per thread per baseline
            // replaces the per-probe read/write round trip.
            ThreadLocal<Dictionary<Baseline, Reusable>> threadGraphs =
                new ThreadLocal<Dictionary<Baseline, Reusable>>(
                    () => new Dictionary<Baseline, Reusable>(ReferenceComparer<Baseline>.Instance));
            try
            {

            // The leaf list and its indices come from the zero bytes. Probe checks that its
            // thread's reusable graph lists the same path at each index.
            List<Leaf> leaves = Shape.Leaves(_access.ReadExactly(version, zero.Bytes));
            HashSet<string> droppedSet = new HashSet<string>(droppedGates, StringComparer.Ordinal);
            // Maps a path to the leaves whose sentinel also changed it. Many workers add at once,
            // hence the concurrent bags.
            ConcurrentDictionary<string, ConcurrentBag<string>> changedBy = new ConcurrentDictionary<string, ConcurrentBag<string>>(StringComparer.Ordinal);
            ConcurrentBag<Pending> pending = new ConcurrentBag<Pending>();

            // Per-struct completion lines: a leaf counts down as its unit
            // finishes, exceptional or not.
            ConcurrentDictionary<string, int> remainingInStruct = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
            // Counts the non-excluded leaves under each top-level member, so the loop below can
            // report when the last leaf of a struct finishes.
            for (int i = 0; i < leaves.Count; i++)
                if (!_isExcluded(leaves[i].Norm))
                    remainingInStruct.AddOrUpdate(GraphShape.TopMember(leaves[i].Norm), 1, (_, n) => n + 1);

            var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // One worker probes each index from start to finish. The finally block decrements the
            // struct's remaining count even when ProbeLeaf throws, and reports the struct once the
            // count reaches zero.
            Parallel.For(0, leaves.Count, options, index =>
            {
                try { ProbeLeaf(version, leaves, index, counts, droppedSet, changedBy, pending, flagged, saturated, reached, zero, threadGraphs); }
                finally
                {
                    Leaf leaf = leaves[index];
                    if (!_isExcluded(leaf.Norm) &&
                        remainingInStruct.AddOrUpdate(GraphShape.TopMember(leaf.Norm), 0, (_, n) => n - 1) == 0)
                        Progress(version, string.Format("struct {0} classified in {1}", GraphShape.TopMember(leaf.Norm), clock.Elapsed));
                }
            });
            Progress(version, string.Format("leaf loop done in {0} ({1} leaves classified)", clock.Elapsed, pending.Count));

            ConcurrentDictionary<string, Pending> reverdict = new ConcurrentDictionary<string, Pending>(StringComparer.Ordinal);
            // Order matters here. ProbeFlaggedOnly first adds new pending items and revised
            // verdicts. MarkConditional then rechecks every writable or alias item in pending,
            // including the ones just added, against the ungrown default bytes.
            ProbeFlaggedOnly(version, flagged, zero, pending, reverdict, changedBy, threadGraphs, clock);
            MarkConditional(version, defaultBytes, pending, result.Notes, threadGraphs, clock);

            foreach (Pending item in pending)
            {
                // A revisited leaf takes its second verdict, matched by path; any other leaf keeps
                // its first verdict.
                Pending revised = reverdict.TryGetValue(item.Leaf.Path, out Pending second) ? second : item;
                Leaf leaf = revised.Leaf;
                string detail = revised.Detail;
                string[] changedByNorms = new string[0];
                // A leaf that other sentinels also changed gets those changers appended to its
                // detail, for example "[also changed by: X, Y]".
                if (changedBy.TryGetValue(leaf.Path, out ConcurrentBag<string> paths))
                {
                    changedByNorms = Norms(paths);
                    detail = (detail + " [also changed by: " + string.Join(", ", changedByNorms) + "]").Trim();
                }

                result.Leaves.Add(new LeafMeasurement(
                    leaf.Path, leaf.Norm, GraphShape.TopMember(leaf.Path),
                    revised.State, detail, revised.Others, changedByNorms, revised.Conditional));
            }

            // Shape leaves never seen on any baseline are added as Absent, so every non-excluded
            // norm ends up with an entry.
            HashSet<string> measured = new HashSet<string>(result.Leaves.Select(l => l.Norm), StringComparer.Ordinal);
            foreach (ShapeNode node in Shape.LeafNodes)
                if (!_isExcluded(node.Norm) && !measured.Contains(node.Norm))
                    result.Leaves.Add(new LeafMeasurement(node.Norm, node.Norm, GraphShape.TopMember(node.Norm), FieldState.Absent, "unreached: no count on this version makes the reader allocate it", null, null, false));

            Aggregate(result);
            Progress(version, string.Format(CultureInfo.InvariantCulture,
                "measure finished in {0} ({1} norms, {2})",
                clock.Elapsed, result.ByNorm.Count,
                result.BlockedReason == null ? "no block" : "BLOCKED: " + result.BlockedReason));
            return result;

            }
            finally { threadGraphs.Dispose(); }
        }

        /// <summary>
        /// One leaf's sentinel evaluation. A count checks the zero graph alone;
        /// everything else runs the small then the large sentinel against the
        /// zero baseline, then against the flagged and the saturated baselines
        /// when the zero one leaves the bytes unchanged.
        /// </summary>
        private void ProbeLeaf(int version, List<Leaf> leaves, int index, HashSet<string> counts,
            HashSet<string> droppedSet, ConcurrentDictionary<string, ConcurrentBag<string>> changedBy,
            ConcurrentBag<Pending> pending, Baseline flagged, Baseline saturated, HashSet<string> reached, Baseline zero,
            ThreadLocal<Dictionary<Baseline, Reusable>> threadGraphs)
        {
            Leaf leaf = leaves[index];
            if (_isExcluded(leaf.Norm)) return;
            // A type with no sentinel, meaning anything other than an enum, a string or one of the
            // listed primitive type codes, is reported Blocked without being probed.
            object[] sentinels = Sentinels(leaf.Node.Type);
            if (sentinels.Length == 0)
            {
                pending.Add(new Pending(leaf, FieldState.Blocked, "no sentinel for type " + leaf.Node.Type.Name));
                return;
            }

            if (counts.Contains(leaf.Path))
            {
                // Counts and booleans that announce a count are probed against
                // the zero graph alone.
                ProbeResult baseCount = Probe(version, zero, index, sentinels[0], leaves, threadGraphs);
                // A gate the writer drops is reported as Count whatever the probe shows; the probe
                // outcome is only kept in the detail text.
                if (droppedSet.Contains(leaf.Path))
                {
                    pending.Add(new Pending(leaf, FieldState.Count,
                        "count/presence gate; grown to 1 by the reader but dropped by the writer with every flag at default " +
                        ("(repaired for a fixpoint; see notes; sentinel " + sentinels[0] + ": " + baseCount.Outcome + " " + baseCount.Detail).TrimEnd() + ")"));
                    return;
                }
                // A count whose sentinel leaves the written bytes identical is reported as Derived
                // rather than as a gate.
                pending.Add(baseCount.Outcome == Outcome.Same
                    ? new Pending(leaf, FieldState.Derived, "mirror of a count: the reader assigns it, the writer takes the count from elsewhere")
                    : new Pending(leaf, FieldState.Count, ("count/presence gate; sentinel " + sentinels[0] + ": " + baseCount.Outcome + " " + baseCount.Detail).TrimEnd()));
                return;
            }

            // The small sentinel is toggled against the zero value, so a boolean always flips. A
            // type with a single sentinel reuses the small result as the large one.
            ProbeResult small = Probe(version, zero, index, Toggle(sentinels[0], zero.Snapshot[leaf.Path]), leaves, threadGraphs);
            ProbeResult large = sentinels.Length > 1 ? Probe(version, zero, index, sentinels[1], leaves, threadGraphs) : small;
            // Each other path changed by either sentinel records this leaf as one of its changers.
            foreach (string other in small.Others.Concat(large.Others))
                changedBy.GetOrAdd(other, _ => new ConcurrentBag<string>()).Add(leaf.Path);

            bool usedFlagged = false;
            if (small.Outcome == Outcome.Same && large.Outcome == Outcome.Same)
            {
                // The zero graph leaves the bytes unchanged: the flagged, then
                // the saturated baseline is tried instead.
                foreach (Baseline candidate in new[] { flagged, saturated })
                {
                    // Each alternate baseline is read again here to find the leaf's index in its
                    // own layout, and the leaf is skipped on a baseline where it is missing. The
                    // first baseline whose probe changes the bytes wins, and usedFlagged is set
                    // for either one, flagged or saturated.
                    if (usedFlagged || candidate == null) continue;
                    List<Leaf> alternate = Shape.Leaves(_access.ReadExactly(version, candidate.Bytes));
                    int alternateIndex = alternate.FindIndex(l => l.Path == leaf.Path);
                    if (alternateIndex < 0) continue;

                    ProbeResult altSmall = Probe(version, candidate, alternateIndex, Toggle(sentinels[0], candidate.Snapshot[leaf.Path]), alternate, threadGraphs);
                    ProbeResult altLarge = sentinels.Length > 1 ? Probe(version, candidate, alternateIndex, sentinels[1], alternate, threadGraphs) : altSmall;
                    if (altSmall.Outcome == Outcome.Same && altLarge.Outcome == Outcome.Same) continue;

                    small = altSmall;
                    large = altLarge;
                    usedFlagged = true;
                }

                if (!usedFlagged)
                {
                    // No baseline writes this member. It is Derived if a zero-byte toggle reached
                    // it or if the reader left it off its constructor default, and Absent
                    // otherwise.
                    bool reachedBytes = reached.Contains(leaf.Path) || !Equals(zero.Snapshot[leaf.Path], leaf.Node.CtorDefault);
                    pending.Add(reachedBytes
                        ? new Pending(leaf, FieldState.Derived, "bytes unchanged by a sentinel, but the reader assigns this member")
                        : new Pending(leaf, FieldState.Absent, "bytes unchanged; no layout byte reaches it"));
                    return;
                }
            }

            (FieldState state, string detail) = Classify(small, large);
            if (usedFlagged)
            {
                // A clean probe on another baseline is written only while a
                // partner member is set there.
                if (state == FieldState.Writable || state == FieldState.WritableNarrow)
                {
                    state = FieldState.Alias;
                    detail = ("written only while a partner member is set; " + detail).TrimEnd(' ', ';');
                }
            }
            Pending entry = new Pending(leaf, state, detail, small.Others.Concat(large.Others));
            // The verdict holds only under another baseline's settings, so it is marked
            // Conditional.
            if (usedFlagged) entry.Conditional = true;
            pending.Add(entry);
        }

        /// <summary>
        /// Repairs the grown graph round by round until its writer round trips
        /// standalone. A failure here is not swallowed.
        /// </summary>
        private Baseline RepairToFixpoint(int version, byte[] grown, List<List<string>> droppedRounds, VersionMeasurement result)
        {
            // The repair runs at most 50 rounds. Each round reads the current bytes and rewrites
            // them, and returns as soon as the rewrite matches.
            for (int round = 0; round < 50; round++)
            {
                object graph = _access.ReadExactly(version, grown);
                byte[] written = _access.Write(version, graph);
                if (SameBytes(written, grown))
                    return new Baseline(grown, Shape.Snapshot(graph));

                object reread;
                // If the reader cannot re-read the rewrite exactly, there is nothing to diff, so
                // the bytes are dumped and the round throws.
                try { reread = _access.ReadExactly(version, written); }
                catch (Exception ex)
                {
                    DumpRewriteDiff(version, round, grown, written, new List<string> { "re-read: " + Describe(ex) }, null, null);
                    throw new InvalidDataException(string.Format(
                        "rewrite of the grown graph cannot be re-read (first difference at {0}): {1}",
                        FirstDifference(grown, written), Describe(ex)));
                }
                // The diff between the graph as read and as re-read after one rewrite names what
                // the writer changed. Those members are then set to the re-read values so that the
                // next write can match.
                Dictionary<string, object> before = Shape.Snapshot(graph);
                Dictionary<string, object> after = Shape.Snapshot(reread);
                List<string> changed = GraphShape.Diff(before, after);
                List<string> repaired = GraphRepair.Apply(graph, after, changed);
                // If nothing can be repaired, the next round would see the same bytes again. The
                // method throws instead, giving the first differing offset, both lengths and up to
                // six changed paths.
                if (repaired.Count == 0)
                {
                    DumpRewriteDiff(version, round, grown, written, changed, before, after);
                    string sample = string.Join("; ", changed.Take(6));
                    throw new InvalidDataException(string.Format(
                        "rewriting the grown graph differs from the bytes it was read from (first difference at {0}; ", FirstDifference(grown, written)) +
                        string.Format(
                        "lengths {0} then {1}; {2} changed paths, e.g. {3}) and no grown member can be repaired back.",
                        grown.Length, written.Length, changed.Count, sample));
                }

                // Only paths not recorded in an earlier round are kept, so each dropped gate
                // appears once across all rounds; a round made only of repeats adds no list.
                List<string> round_ = repaired.Where(p => !droppedRounds.SelectMany(r => r).Contains(p)).ToList();
                if (round_.Count > 0) droppedRounds.Add(round_);
                // The repaired graph becomes the new grown bytes and must read back exactly before
                // the next round; if it does not, the read exception propagates to Measure.
                grown = _access.Write(version, graph);
                _access.ReadExactly(version, grown);
            }

            throw new InvalidDataException(string.Format(
                "no write/read fixpoint after {0} repair rounds.", 50));
        }

        /// <summary>
        /// From the pre-write snapshot, lists first the "#len" entries above 64 and then the other
        /// int entries above 64, excluding "#len" and "#null" paths. Only the first line of the
        /// exception message is kept.
        /// </summary>
        private void DumpFlaggedReadDiff(int version, int writtenLength, Dictionary<string, object> pre, Exception ex)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Format(
                "version {0}: flagged write {1} bytes, read-back throws {2}: {3}",
                version, writtenLength, ex.GetType().Name, ex.Message.Split('\n')[0]));
            text.AppendLine("Suspicious pre-write array lengths (>64):");
            foreach (KeyValuePair<string, object> entry in pre.Where(e => e.Key.EndsWith("#len", StringComparison.Ordinal)).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (entry.Value is int n && n > 64)
                    text.AppendLine(string.Format("- {0}: {1}", entry.Key, n));
            }
            text.AppendLine("Count scalars over 64:");
            foreach (KeyValuePair<string, object> entry in pre.OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (entry.Value is int v && v > 64 && !entry.Key.EndsWith("#len", StringComparison.Ordinal)
                    && !entry.Key.EndsWith("#null", StringComparison.Ordinal))
                    text.AppendLine(string.Format("- {0}: {1}", entry.Key, v));
            }
            Dump(string.Format("a5-flagged-read-v{0}.txt", version), text.ToString());
        }

        /// <summary>
        /// Writes a header with both lengths and the first differing offset, then at most 40
        /// changed paths in ordinal order with their before and after values.
        /// </summary>
        private void DumpFlaggedDiff(int version, byte[] written, byte[] rewritten, Dictionary<string, object> before, Dictionary<string, object> after)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Format(
                "version {0}: flagged write {1} bytes, rewrite {2} bytes, first difference at {3}",
                version, written.Length, rewritten.Length, FirstDifference(written, rewritten)));
            foreach (string path in GraphShape.Diff(before, after).OrderBy(path => path, StringComparer.Ordinal).Take(40))
            {
                before.TryGetValue(path, out object b);
                after.TryGetValue(path, out object a);
                text.AppendLine(path + ": " + Format(b) + " -> " + Format(a));
            }
            Dump(string.Format("a5-flagged-diff-v{0}.txt", version), text.ToString());
        }

        /// <summary>
        /// When no snapshots are passed, as after a failed re-read, only the entries of changed are
        /// listed; in that case they hold the error text.
        /// </summary>
        private void DumpRewriteDiff(int version, int round, byte[] grown, byte[] rewritten, List<string> changed, Dictionary<string, object> before, Dictionary<string, object> after)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Format(
                "version {0} repair round {1}: grown {2} bytes, rewritten {3} bytes, first difference at {4}",
                version, round, grown.Length, rewritten.Length, FirstDifference(grown, rewritten)));
            if (before != null && after != null)
            {
                foreach (string path in changed)
                {
                    before.TryGetValue(path, out object b);
                    after.TryGetValue(path, out object a);
                    text.AppendLine(path + ": " + Format(b) + " -> " + Format(a));
                }
            }
            else
            {
                foreach (string path in changed) text.AppendLine(path);
            }
            Dump(string.Format("a5-rewrite-diff-v{0}-r{1}.txt", version, round), text.ToString());
        }

        /// <summary>
        /// Probes on the flagged baseline the norms only it reaches, and again
        /// the non-boolean norms measured Absent on the zero graph; a revisit
        /// replaces the first verdict.
        /// </summary>
        private void ProbeFlaggedOnly(int version, Baseline flagged, Baseline zero, ConcurrentBag<Pending> pending,
            ConcurrentDictionary<string, Pending> reverdict, ConcurrentDictionary<string, ConcurrentBag<string>> changedBy,
            ThreadLocal<Dictionary<Baseline, Reusable>> threadGraphs, Stopwatch clock)
        {
            // Without a flagged baseline there is nothing to probe or revisit.
            if (flagged == null) return;

            // Already-classified norms are skipped unless they were measured
            // Absent and are not booleans.
            HashSet<string> classified = new HashSet<string>(pending.Select(p => p.Leaf.Norm), StringComparer.Ordinal);
            // classified holds every norm that already has a verdict. absent holds the
            // non-boolean, non-excluded norms judged Absent, which are probed again here.
            HashSet<string> absent = new HashSet<string>(
                pending.Where(p => p.State == FieldState.Absent && p.Leaf.Node.Type != typeof(bool) && !_isExcluded(p.Leaf.Norm)).Select(p => p.Leaf.Norm),
                StringComparer.Ordinal);
            List<Leaf> flaggedLeaves = Shape.Leaves(_access.ReadExactly(version, flagged.Bytes));
            List<(ShapeNode Node, int Index, bool Revisit)> targets = new List<(ShapeNode, int, bool)>();
            // A flagged leaf becomes a target when its norm is a revisit or has no verdict yet,
            // has a shape node, and is not a boolean. The stored index refers to flaggedLeaves.
            for (int i = 0; i < flaggedLeaves.Count; i++)
            {
                string norm = flaggedLeaves[i].Norm;
                if (_isExcluded(norm)) continue;
                bool revisit = absent.Contains(norm);
                if (!revisit && classified.Contains(norm)) continue;
                ShapeNode node = Shape.LeafNodes.FirstOrDefault(n => n.Norm == norm);
                if (node == null || node.Type == typeof(bool)) continue;
                targets.Add((node, i, revisit));
            }

            if (targets.Count == 0) return;
            Progress(version, string.Format(
                "flagged norms to probe: {0} ({1} revisits)", targets.Count, targets.Count(t => t.Revisit)));

            var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // Each target is probed on the flagged baseline. A revisit's verdict goes into
            // reverdict under its path; a new verdict is added to pending.
            Parallel.ForEach(targets, options, target =>
            {
                Leaf leaf = flaggedLeaves[target.Index];
                object[] sentinels = Sentinels(target.Node.Type);
                if (sentinels.Length == 0)
                {
                    Pending blocked = new Pending(leaf, FieldState.Blocked, "no sentinel for type " + target.Node.Type.Name) { Conditional = true };
                    if (target.Revisit) reverdict[leaf.Path] = blocked; else pending.Add(blocked);
                    return;
                }

                ProbeResult small = Probe(version, flagged, target.Index, Toggle(sentinels[0], flagged.Snapshot[leaf.Path]), flaggedLeaves, threadGraphs);
                ProbeResult large = sentinels.Length > 1 ? Probe(version, flagged, target.Index, sentinels[1], flaggedLeaves, threadGraphs) : small;
                foreach (string other in small.Others.Concat(large.Others))
                    changedBy.GetOrAdd(other, _ => new ConcurrentBag<string>()).Add(leaf.Path);

                Pending verdict;
                if (small.Outcome == Outcome.Same && large.Outcome == Outcome.Same)
                {
                    // A path missing from the zero snapshot is compared with the constructor
                    // default instead. A flagged value that differs shows the reader set it, even
                    // though no sentinel changes the bytes.
                    object value = zero.Snapshot.TryGetValue(leaf.Path, out object z) ? z : target.Node.CtorDefault;
                    bool written = !Equals(flagged.Snapshot[leaf.Path], value);
                    verdict = new Pending(leaf, written ? FieldState.Derived : FieldState.Absent,
                        written ? "reachable only with gates set, but the reader assigns this member"
                        : target.Revisit ? "bytes unchanged; no layout byte reaches it"
                        : "reachable only with gates set; no layout byte reaches it there either");
                    // Among the no-change verdicts, only Derived is marked Conditional; Absent is
                    // not.
                    verdict.Conditional = written;
                }
                else
                {
                    (FieldState state, string detail) = Classify(small, large);
                    // Writable gets a "writable only with gates set" prefix, while every other
                    // state keeps the detail from Classify. All verdicts built in this branch are
                    // Conditional.
                    verdict = state == FieldState.Writable
                        ? new Pending(leaf, FieldState.Writable, "writable only with gates set" + (detail.Length == 0 ? string.Empty : ": " + detail), small.Others.Concat(large.Others))
                        : new Pending(leaf, state, detail, small.Others.Concat(large.Others));
                    verdict.Conditional = true;
                }

                if (target.Revisit) reverdict[leaf.Path] = verdict; else pending.Add(verdict);
            });
            Progress(version, string.Format("flagged probe done in {0}", clock.Elapsed));
        }

        /// <summary>
        /// A writable or aliased leaf is conditional when its first sentinel
        /// leaves the bytes of the unmodified default graph unchanged.
        /// </summary>
        private void MarkConditional(int version, byte[] defaultBytes, ConcurrentBag<Pending> pending, List<string> notes,
            ThreadLocal<Dictionary<Baseline, Reusable>> threadGraphs, Stopwatch clock)
        {
            // Maps each leaf path on the ungrown default graph to its position there, so pending
            // items found on other baselines can be located.
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            Baseline plain;
            List<Leaf> plainLeaves;
            try
            {
                object plainGraph = _access.ReadExactly(version, defaultBytes);
                plain = new Baseline(defaultBytes, Shape.Snapshot(plainGraph));
                plainLeaves = Shape.Leaves(plainGraph);
                for (int i = 0; i < plainLeaves.Count; i++) index[plainLeaves[i].Path] = i;
            }
            catch (Exception ex)
            {
                // If the default baseline cannot be read, every Conditional flag keeps its current
                // value and a note is added.
                notes.Add("default-graph baseline unavailable: " + Describe(ex));
                return;
            }

            // One unit per eligible leaf present on the default graph.
            var eligible = pending.Where(item => (item.State == FieldState.Writable || item.State == FieldState.WritableNarrow || item.State == FieldState.Alias)
                && index.ContainsKey(item.Leaf.Path) && Sentinels(item.Leaf.Node.Type).Length > 0).ToList();
            var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // Eligible items are writable, narrow-writable or alias verdicts whose path exists on
            // the default graph and whose type has a sentinel. The plain Baseline is a new object,
            // so each thread reads its own reusable graph for it.
            Parallel.ForEach(eligible, options, item =>
            {
                int i = index[item.Leaf.Path];
                object[] sentinels = Sentinels(item.Leaf.Node.Type);
                // Conditional is overwritten either way. It is true when the toggled first
                // sentinel leaves the default bytes unchanged and false otherwise, replacing any
                // value set earlier.
                ProbeResult accepted = Probe(version, plain, i, Toggle(sentinels[0], plain.Snapshot[item.Leaf.Path]), plainLeaves, threadGraphs);
                item.Conditional = accepted.Outcome == Outcome.Same;
            });
            Progress(version, string.Format("conditional check done in {0} ({1} candidates)", clock.Elapsed, eligible.Count));
        }

        /// <summary>
        /// Records the reason and marks every non-excluded shape leaf Blocked under its norm, then
        /// aggregates, so a blocked version still fills ByNorm.
        /// </summary>
        private void Block(VersionMeasurement result, string reason)
        {
            result.BlockedReason = reason;
            foreach (ShapeNode node in Shape.LeafNodes)
                if (!_isExcluded(node.Norm))
                    result.Leaves.Add(new LeafMeasurement(node.Norm, node.Norm, GraphShape.TopMember(node.Norm), FieldState.Blocked, reason, null, null, false));
            Aggregate(result);
        }

        /// <summary>
        /// Groups leaf verdicts by norm. The Others and ChangedBy lists of a group are merged
        /// through Norms, and a norm is Conditional if any of its leaves is.
        /// </summary>
        private static void Aggregate(VersionMeasurement result)
        {
            foreach (IGrouping<string, LeafMeasurement> group in result.Leaves.GroupBy(l => l.Norm, StringComparer.Ordinal))
            {
                List<FieldState> distinct = group.Select(l => l.State).Distinct().ToList();
                LeafMeasurement first = group.First();
                string[] others = Norms(group.SelectMany(l => l.Others));
                string[] changedBy = Norms(group.SelectMany(l => l.ChangedBy));
                bool conditional = group.Any(l => l.Conditional);
                // When all leaves of a norm agree, the first leaf's detail is kept. Otherwise the
                // state is null and the detail lists each state with its count and one example,
                // such as "Writable x3 (e.g. A[0].B: ); Alias x1 (e.g. A[1].B: ...)".
                result.ByNorm[group.Key] = distinct.Count == 1
                    ? new NormMeasurement(group.Key, first.Member, distinct[0], first.Detail, others, changedBy, conditional)
                    : new NormMeasurement(group.Key, first.Member, null,
                        string.Join("; ", group.GroupBy(l => l.State).Select(g => string.Format("{0} x{1} (e.g. {2}: {3})", g.Key, g.Count(), g.First().Path, g.First().Detail))),
                        others, changedBy, conditional);
            }
        }

        /// <summary>Worst-first between the two sentinel sizes.</summary>
        private static (FieldState, string) Classify(ProbeResult small, ProbeResult large)
        {
            // A small sentinel that left the bytes unchanged is replaced by the large result, so
            // the first switch judges whichever sentinel did something. It checks throws, then
            // mismatch, then alias.
            if (small.Outcome == Outcome.Same) small = large;
            switch (small.Outcome)
            {
                case Outcome.WriteThrows: return (FieldState.Blocked, "write throws: " + small.Detail);
                case Outcome.ReadThrows: return (FieldState.Blocked, "read-back throws: " + small.Detail);
                case Outcome.Mismatch: return (FieldState.Unsafe, small.Detail);
                case Outcome.Alias: return (FieldState.Alias, "changes together with: " + string.Join(", ", small.Others.Select(GraphShape.Normalize).Distinct()));
            }

            switch (large.Outcome)
            {
                // Clean is plain Writable only when both sentinels changed a single region. If
                // either sentinel changed several regions or the length (ChangedRegions gives -1),
                // the larger count goes into the detail. A large sentinel that leaves the bytes
                // unchanged after a small one changed them ends in the default Unsafe case.
                case Outcome.Clean: return (FieldState.Writable, small.Regions == 1 && large.Regions == 1 ? string.Empty : string.Format("bytes changed in {0} regions (or the length changed)", Math.Max(small.Regions, large.Regions)));
                case Outcome.Alias: return (FieldState.Alias, "changes together with: " + string.Join(", ", large.Others.Select(GraphShape.Normalize).Distinct()));
                case Outcome.WriteThrows: return (FieldState.WritableNarrow, "large sentinel rejected by the writer: " + large.Detail);
                case Outcome.ReadThrows: return (FieldState.Unsafe, "large sentinel written, read-back throws: " + large.Detail);
                case Outcome.Mismatch: return (FieldState.Unsafe, "large sentinel: " + large.Detail);
                default: return (FieldState.Unsafe, "large sentinel leaves the bytes unchanged (dropped)");
            }
        }

        /// <summary>
        /// Sets the sentinel on this thread's reusable graph for the baseline, writes it and reads
        /// it back. Equal bytes give Same. Otherwise the re-read snapshot is diffed against the
        /// baseline snapshot to choose Mismatch, Alias or Clean.
        /// </summary>
        private ProbeResult Probe(int version, Baseline baseline, int leafIndex, object sentinel, List<Leaf> leaves, ThreadLocal<Dictionary<Baseline, Reusable>> threadGraphs)
        {
            // One worker probes a leaf start to finish, so the reusable graph
            // is borrowed, written, and its sentinel undone before it returns.
            Dictionary<Baseline, Reusable> reusable = threadGraphs.Value;
            // On first use, each thread reads the baseline bytes once and caches the graph with
            // its leaves, keyed by Baseline identity.
            if (!reusable.TryGetValue(baseline, out Reusable shared))
            {
                object fresh = _access.ReadExactly(version, baseline.Bytes);
                reusable[baseline] = shared = new Reusable(fresh, Shape.Leaves(fresh));
            }

            object graph = shared.Graph;
            Leaf leaf = shared.Leaves[leafIndex];
            // Indices from the caller must match the reusable graph's leaf order; a moved path
            // throws rather than probing the wrong member.
            if (leaf.Path != leaves[leafIndex].Path)
                throw new InvalidOperationException("Leaf layout moved between baselines: " + leaves[leafIndex].Path + " then " + leaf.Path + ".");

            // The original value is restored in the finally block, so the reusable graph equals
            // the baseline again before this thread's next probe.
            object original = leaf.Get();
            leaf.Set(sentinel);
            try
            {
                byte[] written;
                try { written = _access.Write(version, graph); }
                catch (Exception ex) { return new ProbeResult(Outcome.WriteThrows, Describe(ex), Array.Empty<string>()); }

                // Same bytes means the writer ignored the sentinel at this baseline, and there is
                // nothing to re-read.
                if (SameBytes(written, baseline.Bytes))
                    return new ProbeResult(Outcome.Same, string.Empty, Array.Empty<string>());

                Dictionary<string, object> after;
                try { after = Shape.Snapshot(_access.ReadExactly(version, written)); }
                catch (Exception ex) { return new ProbeResult(Outcome.ReadThrows, Describe(ex), Array.Empty<string>()); }

                // The probed path itself is removed from the diff; every remaining path is a side
                // effect of the sentinel.
                List<string> changed = GraphShape.Diff(baseline.Snapshot, after).Where(p => p != leaf.Path).ToList();
                // The read-back must be Equal to the sentinel. A value the round trip changes
                // counts as Mismatch, and the detail lists up to four side-effect norms, adding ",
                // ..." when there are more.
                bool readBack = after.TryGetValue(leaf.Path, out object value) && Equals(value, sentinel);
                if (!readBack)
                {
                    string also = changed.Count == 0 ? string.Empty : "; also changed: " + string.Join(", ", changed.Take(4).Select(GraphShape.Normalize).Distinct()) + (changed.Count > 4 ? ", ..." : string.Empty);
                    return new ProbeResult(Outcome.Mismatch, "wrote " + Format(sentinel) + ", read back " + Format(value) + also, changed);
                }

                // No side effects gives Clean with the number of changed byte regions. Any side
                // effect gives Alias with the changed paths.
                return changed.Count == 0
                    ? new ProbeResult(Outcome.Clean, string.Empty, changed, ChangedRegions(baseline.Bytes, written))
                    : new ProbeResult(Outcome.Alias, string.Empty, changed);
            }
            finally
            {
                leaf.Set(original);
            }
        }

        private Baseline BuildSaturatedBaseline(int version, Baseline zero, HashSet<string> counts, List<string> notes)
        {
            try
            {
                // Starts from a fresh read of the zero bytes, so the zero baseline's own snapshot
                // is left untouched.
                object saturated = _access.ReadExactly(version, zero.Bytes);
                foreach (Leaf leaf in Shape.Leaves(saturated))
                {
                    // Counts keep their zero-graph values. Every other leaf gets the value 1 of
                    // its type where Saturated has one, and leaves of other types keep their
                    // values.
                    if (_isExcluded(leaf.Norm) || counts.Contains(leaf.Path)) continue;
                    object value = Saturated(leaf.Node.Type);
                    if (value != null) leaf.Set(value);
                }

                // The saturated graph must also write, read and rewrite to identical bytes. Its
                // snapshot is taken from the re-read graph, not from the graph that was set.
                byte[] bytes = _access.Write(version, saturated);
                object read = _access.ReadExactly(version, bytes);
                if (!SameBytes(_access.Write(version, read), bytes))
                    throw new InvalidDataException("saturated graph is not a write/read fixpoint");
                return new Baseline(bytes, Shape.Snapshot(read));
            }
            catch (Exception ex)
            {
                notes.Add("saturated baseline unavailable: " + Describe(ex));
                return null;
            }
        }

        private Baseline BuildFlaggedBaseline(int version, Baseline zero, HashSet<string> counts, IReadOnlyList<string> droppedGates, List<string> notes)
        {
            // Collects the paths this baseline moves away from the zero graph; up to eight of them
            // are listed in the closing note.
            List<string> raised = new List<string>();
            try
            {
                object previous = _access.ReadExactly(version, zero.Bytes);
                // Dropped gates go in first, fewest index levels first: array
                // lengths grown to 1, count gates set to 1.
                foreach (string path in droppedGates.OrderBy(p => p.Count(c => c == '[')).ThenBy(p => p, StringComparer.Ordinal))
                {
                    // The loop takes gates with fewer '[' characters first, then orders them
                    // ordinally, so "A#len" is grown before "A[0].B#len". A "#len" path grows its
                    // array to 1, a dropped path found in counts is set to 1, and any other
                    // dropped path is left alone.
                    if (path.EndsWith("#len", StringComparison.Ordinal))
                    {
                        if (GraphNavigate.GrowArray(previous, path, 1)) raised.Add(path);
                    }
                    else if (counts.Contains(path) && GraphNavigate.SetScalar(previous, path, 1))
                    {
                        raised.Add(path);
                    }
                }
                foreach (Leaf leaf in Shape.Leaves(previous))
                {
                    if (_isExcluded(leaf.Norm) || counts.Contains(leaf.Path)) continue;
                    // Only booleans whose norm is its own top-level member are raised; nested
                    // booleans and counts keep their values.
                    if (leaf.Node.Type != typeof(bool) || GraphShape.TopMember(leaf.Norm) != leaf.Norm) continue;

                    // Every top-level boolean is raised.
                    leaf.Set(true);
                }

                // m_pszSignature is set to the value returned by the TasksConverter.encrypt call.
                // If it cannot be set, the flagged baseline is abandoned.
                if (!GraphNavigate.SetScalar(previous, "m_pszSignature", tasks.TasksConverter.encrypt(0, "Qx7", 30, false)))
                    throw new InvalidDataException("m_pszSignature is not settable.");

                // This snapshot is kept so DumpFlaggedReadDiff can report it if the grown bytes do
                // not re-read.
                Dictionary<string, object> zeroAfterRaise = Shape.Snapshot(previous);
                // Grow runs again on the flagged graph. The gates it finds join the shared counts
                // set, and its reached set is discarded.
                byte[] grown = Grow(version, _access.Write(version, previous), counts, notes, out _);
                try { previous = _access.ReadExactly(version, grown); }
                catch (Exception ex)
                {
                    DumpFlaggedReadDiff(version, grown.Length, zeroAfterRaise, ex);
                    throw new InvalidDataException(string.Format(
                        "flags-on growth does not re-read ({0} bytes): {1}", grown.Length, Describe(ex)));
                }
                // The team-member and special-parameter counts are raised
                // after growth.
                if (GraphNavigate.SetScalar(previous, "m_ulTeamMemsWanted", 1)) raised.Add("m_ulTeamMemsWanted");
                if (GraphNavigate.GrowArray(previous, "m_TeamMemsWanted#len", 1)) raised.Add("m_TeamMemsWanted#len");
                raised.AddRange(ConsistentSpecialParameters(previous, version));

                byte[] bytes = _access.Write(version, previous);
                Dictionary<string, object> flaggedSnapshot = Shape.Snapshot(previous);
                object read;
                try { read = _access.ReadExactly(version, bytes); }
                catch (Exception ex)
                {
                    DumpFlaggedReadDiff(version, bytes.Length, flaggedSnapshot, ex);
                    throw;
                }
                if (!SameBytes(_access.Write(version, read), bytes))
                {
                    // Writes the re-read graph again only to produce the dump, then fails the
                    // baseline.
                    DumpFlaggedDiff(version, bytes, _access.Write(version, read), Shape.Snapshot(previous), Shape.Snapshot(read));
                    throw new InvalidDataException("flagged graph is not a write/read fixpoint");
                }

                // The note lists at most the first eight raised paths, followed by ", ..." when
                // there are more.
                notes.Add("flagged baseline: gate flags on, un-dropped " + raised.Count + " gates (" + string.Join(", ", raised.Take(8)) + (raised.Count > 8 ? ", ..." : string.Empty) + ")");
                return new Baseline(bytes, Shape.Snapshot(read));
            }
            catch (Exception ex)
            {
                // Any failure adds a note and returns null, and the probes then skip this
                // baseline.
                notes.Add("flagged baseline unavailable: " + Describe(ex));
                return null;
            }
        }

        /// <summary>
        /// From version 146 on, sets the special-parameter arrays and counts
        /// consistently: the parameter types the version accepts, a value of 1
        /// for each, and the item and task id arrays those types call for.
        /// Returns the paths it moved.
        /// </summary>
        private List<string> ConsistentSpecialParameters(object graph, int version)
        {
            List<string> moved = new List<string>();
            if (version < 146) return moved;

            List<int> ranks = new List<int>();
            // Tests each mask from 0 to 14 with CheckParameter for this version. The accepted
            // masks, in ascending order, become the ParameterTypes array.
            for (int mask = 0; mask <= 14; mask++)
                if (tasks.SPECIAL_PARAMETERS.CheckParameter(version, mask)) ranks.Add(mask);

            // If ParameterTypes cannot be set, nothing else is touched and the returned list is
            // empty.
            if (!GraphNavigate.SetScalar(graph, "SpecialParameters.ParameterTypes", ranks.ToArray()))
                return moved;
            moved.Add("SpecialParameters.ParameterTypes#len");

            // One value of 1 is stored for each accepted type, and from version 176 the same array
            // also goes into unk176.
            int[] values = Enumerable.Repeat(1, ranks.Count).ToArray();
            GraphNavigate.SetScalar(graph, "SpecialParameters.ParameterValues", values);
            moved.Add("SpecialParameters.ParameterValues#len");
            if (version >= 176)
            {
                GraphNavigate.SetScalar(graph, "SpecialParameters.unk176", values);
                moved.Add("SpecialParameters.unk176#len");
            }

            // Example: if masks 3 and 6 are accepted at version 160, UseItemCount and
            // CompleteTaskCount become 1, and UseItemIDs, CompleteTaskIDs and CompleteTaskIDsSpace
            // get length 7. SpecialParametersCount becomes 2. Paths are listed whether or not the
            // individual calls succeed.
            GraphNavigate.SetScalar(graph, "SpecialParameters.UseItemCount", ranks.Contains(3) ? 1 : 0);
            moved.Add("SpecialParameters.UseItemCount");
            GraphNavigate.SetScalar(graph, "SpecialParameters.CompleteTaskCount", ranks.Contains(6) ? 1 : 0);
            moved.Add("SpecialParameters.CompleteTaskCount");
            GraphNavigate.GrowArray(graph, "SpecialParameters.UseItemIDs#len", ranks.Contains(3) ? 7 : 0);
            GraphNavigate.GrowArray(graph, "SpecialParameters.CompleteTaskIDs#len", ranks.Contains(6) ? 7 : 0);
            GraphNavigate.GrowArray(graph, "SpecialParameters.CompleteTaskIDsSpace#len", ranks.Contains(6) && version >= 153 ? 7 : 0);
            moved.Add("SpecialParameters.UseItemIDs#len");
            moved.Add("SpecialParameters.CompleteTaskIDs#len");
            if (version >= 153) moved.Add("SpecialParameters.CompleteTaskIDsSpace#len");

            GraphNavigate.SetScalar(graph, "SpecialParametersCount", ranks.Count);
            moved.Add("SpecialParametersCount");
            return moved;
        }
        /// <summary>
        /// Finds the count gates the reader allocates for: each 0x00 byte is set
        /// to 1 in turn, and a read that consumes more bytes and turns a zero
        /// count into 1 is kept when its grown bytes re-read exactly. Single
        /// gates the settled graph exposes are then tried in pairs; a committed
        /// pair restarts the scan.
        /// </summary>
        /// <param name="reached">
        /// Every path a single 0x00 toggle changes on the settled graph without
        /// changing the length of the bytes.
        /// </param>
        private byte[] Grow(int version, byte[] start, HashSet<string> counts, List<string> notes, out HashSet<string> reached)
        {
            byte[] bytes = start;
            Stopwatch growClock = Stopwatch.StartNew();
            Stopwatch lastBeat = Stopwatch.StartNew();
            // Reports progress at most once every 30 seconds, however often the scan loops call
            // it.
            void beat(string phase)
            {
                if (lastBeat.Elapsed.TotalSeconds < 30) return;
                lastBeat.Restart();
                Progress(version, string.Format(CultureInfo.InvariantCulture,
                    "grow {0} at {1} ({2} bytes, {3} gates)", phase, growClock.Elapsed, bytes.Length, counts.Count));
            }
            // Offsets whose grown bytes failed to re-read stay excluded for the rest of this call,
            // across every outer pass.
            HashSet<int> rejected = new HashSet<int>();
            bool pairFound;
            do
            {
                bool gateFound;
                do
                {
                    gateFound = false;
                    Dictionary<string, object> before = Shape.Snapshot(_access.ReadExactly(version, bytes));
                    // Each zero byte is set to 1 in a padded copy. The read must consume past the
                    // current end and turn at least one zero numeric member into 1.
                    for (int offset = 0; offset < bytes.Length; offset++)
                    {
                        if (bytes[offset] != 0 || rejected.Contains(offset)) continue;
                        beat("scan");
                        byte[] padded = Padded(bytes, offset, -1);
                        object afterRead = TryRead(version, padded, out int consumed);
                        // Consuming no more than the current length means the toggle did not make
                        // the reader pull extra bytes.
                        if (afterRead == null || consumed <= bytes.Length) continue;

                        Dictionary<string, object> after = Shape.Snapshot(afterRead);
                        List<string> newCounts = Gates(before, after);
                        if (newCounts.Count == 0) continue;

                        // Only the consumed prefix is kept, which drops the unused padding, and it
                        // must then read exactly.
                        byte[] accepted = Head(padded, consumed);
                        try { _access.ReadExactly(version, accepted); }
                        catch (Exception)
                        {
                            // The grown bytes do not re-read exactly: this
                            // offset is skipped from now on.
                            rejected.Add(offset);
                            notes.Add(string.Format(
                                "poison gate skipped at offset {0} ({1}): the grown bytes do not re-read exactly",
                                offset, string.Join(", ", newCounts)));
                            continue;
                        }

                        // After a commit the scan continues over the longer array from the next
                        // offset. before is updated so later gates are compared with the grown
                        // graph, and any accepted gate repeats the whole scan.
                        bytes = accepted;
                        counts.UnionWith(newCounts);
                        before = after;
                        gateFound = true;
                        Progress(version, string.Format(CultureInfo.InvariantCulture,
                            "grow accepted {0} at offset {1} ({2} bytes)", string.Join("+", newCounts), offset, bytes.Length));
                    }
                }
                while (gateFound);

                // reached is reset on each outer pass, so the final set describes the last settled
                // bytes.
                reached = new HashSet<string>(StringComparer.Ordinal);
                Dictionary<string, object> settled = Shape.Snapshot(_access.ReadExactly(version, bytes));

                // Paths each single 0x00 toggle reaches without growing the
                // bytes; a toggle that only raises one count is a pair candidate.
                List<(int Offset, string Gate)> pairCandidates = new List<(int, string)>();
                for (int offset = 0; offset < bytes.Length; offset++)
                {
                    if (bytes[offset] != 0) continue;
                    beat("settle");
                    byte[] padded = Padded(bytes, offset, -1);
                    object afterRead = TryRead(version, padded, out int consumed);
                    // Only toggles that leave the consumed length equal to the current length
                    // count toward reached and pair candidates.
                    if (afterRead == null || consumed != bytes.Length) continue;

                    Dictionary<string, object> after = Shape.Snapshot(afterRead);
                    List<string> diff = GraphShape.Diff(settled, after);
                    reached.UnionWith(diff);
                    List<string> newGates = Gates(settled, after);
                    // A pair candidate changes exactly one path, and that path is a zero-to-one
                    // gate holding an int.
                    if (diff.Count == 1 && newGates.Count == 1 && settled[newGates[0]] is int)
                        pairCandidates.Add((offset, newGates[0]));
                }

                pairFound = false;
                int pairCount = pairCandidates.Count;
                // pairTotal is n(n-1)/2. For example, 800 candidates give 319,600 pairs, which is
                // above the 250,000 read cap.
                long pairTotal = (long)pairCount * (pairCount - 1) / 2;
                Progress(version, string.Format(CultureInfo.InvariantCulture,
                    "grow pairs: {0} candidates ({1} pairs) at {2} ({3} bytes)", pairCount, pairTotal, growClock.Elapsed, bytes.Length));
                if (pairTotal > 250_000)
                    notes.Add(string.Format(
                        "pair search capped at {0} reads ({1} candidates = {2} pairs); ", 250_000, pairCount, pairTotal) +
                        "pairs past the cap are not tried, so co-gated collections beyond it would stay ungrown");

                // Pairs are tried in parallel and committed in ascending (i, j)
                // order.
                ConcurrentBag<(int I, int J, byte[] Head, int Consumed)> acceptors = new ConcurrentBag<(int, int, byte[], int)>();
                var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                Parallel.For(0, pairCount, options, i =>
                {
                    for (int j = i + 1; j < pairCount; j++)
                    {
                        // Stop at the pair search cap.
                        if ((long)i * (pairCount - 1) - (long)i * (i - 1) / 2 + (j - i - 1) >= 250_000) break;

                        // Both offsets are set to 1 in one padded copy. The pair is kept only if
                        // reading it consumes past the current end; there is no Gates check at
                        // this step.
                        byte[] padded = Padded(bytes, pairCandidates[i].Offset, pairCandidates[j].Offset);
                        object afterRead = TryRead(version, padded, out int consumed);
                        if (afterRead != null && consumed > bytes.Length)
                            acceptors.Add((i, j, padded, consumed));
                    }
                });

                if (!acceptors.IsEmpty)
                {
                    bool committed = false;
                    // Bag order is arbitrary, so acceptors are sorted by (i, j) and the same pair
                    // is committed on every run. The first pair that re-reads exactly wins and
                    // restarts the whole scan.
                    foreach (var acceptor in acceptors.OrderBy(a => a.I).ThenBy(a => a.J))
                    {
                        try { _access.ReadExactly(version, Head(acceptor.Head, acceptor.Consumed)); }
                        catch (Exception) { continue; }

                        bytes = Head(acceptor.Head, acceptor.Consumed);
                        counts.Add(pairCandidates[acceptor.I].Gate);
                        counts.Add(pairCandidates[acceptor.J].Gate);
                        notes.Add("paired gate: " + pairCandidates[acceptor.I].Gate + " x " + pairCandidates[acceptor.J].Gate);
                        committed = true;
                        break;
                    }

                    // If no pair commits, pairFound stays false and growth ends with the current
                    // bytes.
                    if (!committed)
                        notes.Add(string.Format(
                            "paired gate(s) found but none re-read exactly; skipped ({0} candidates)", acceptors.Count));
                    pairFound = committed;
                }
            }
            while (pairFound);

            return bytes;
        }

        /// <summary>
        /// Returns the paths whose numeric value goes from 0 before to 1 after, and "#len" entries
        /// are never reported. For example, "A.Count" going from 0 to 1 qualifies, but 0 to 2 does
        /// not.
        /// </summary>
        private static List<string> Gates(Dictionary<string, object> before, Dictionary<string, object> after)
        {
            List<string> out_ = new List<string>();
            foreach (KeyValuePair<string, object> entry in before)
            {
                string path = entry.Key;
                object value = entry.Value;
                if (path.EndsWith("#len", StringComparison.Ordinal)) continue;

                // Only these integer types count; ulong, floating-point, char, bool and enum
                // values are never reported as gates.
                bool numeric = value is int || value is uint || value is short || value is ushort || value is byte || value is sbyte || value is long;
                if (numeric && Convert.ToInt64(value) == 0 && after.TryGetValue(path, out object now) && now != null && Convert.ToInt64(now) == 1)
                    out_.Add(path);
            }

            return out_;
        }
        /// <summary>
        /// Example: a 10-byte head with first=3 gives a 16,394-byte array in which byte 3 is 1 and
        /// bytes 10 onward are zero. A second of -1 sets nothing.
        /// </summary>
        private static byte[] Padded(byte[] head, int first, int second)
        {
            byte[] bytes = new byte[head.Length + Padding];
            head.CopyTo(bytes, 0);
            bytes[first] = 1;
            if (second >= 0) bytes[second] = 1;
            return bytes;
        }

        /// <summary>
        /// Any reader exception is treated as no growth: the result is null and consumed is -1.
        /// </summary>
        private object TryRead(int version, byte[] bytes, out int consumed)
        {
            try { return _access.Read(version, bytes, out consumed); }
            catch (Exception) { consumed = -1; return null; }
        }

        /// <summary>The value 1 of a type, or null where it has none.</summary>
        private static object Saturated(Type type)
        {
            // Enums get the member with underlying value 1, and strings get "1". Other types
            // return null, so the saturated baseline leaves them unchanged.
            if (type.IsEnum) return Enum.ToObject(type, 1);
            if (type == typeof(string)) return "1";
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
                case TypeCode.Char: return (char)1;
                default: return null;
            }
        }

        /// <summary>
        /// The first entry is the small sentinel and the second, when present, the large one. Enums
        /// and booleans get only one, and an empty array makes the leaf Blocked.
        /// </summary>
        private static object[] Sentinels(Type type)
        {
            if (type.IsEnum) return new object[] { Enum.ToObject(type, 7) };
            if (type == typeof(string)) return new object[] { "Qx7", "Qx7中ひShopTest0123456789" };
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return new object[] { true };
                case TypeCode.Byte: return new object[] { (byte)7, (byte)0xA5 };
                case TypeCode.SByte: return new object[] { (sbyte)7, (sbyte)(-91) };
                case TypeCode.Int16: return new object[] { (short)7, (short)0x1234 };
                case TypeCode.UInt16: return new object[] { (ushort)7, (ushort)0x1234 };
                case TypeCode.Int32: return new object[] { 7, 0x12345678 };
                case TypeCode.UInt32: return new object[] { 7u, 0x12345678u };
                case TypeCode.Int64: return new object[] { 7L, 0x123456789ABCDEFL };
                case TypeCode.UInt64: return new object[] { 7UL, 0x123456789ABCDEFUL };
                case TypeCode.Single: return new object[] { 7.25f, 123456.789f };
                case TypeCode.Double: return new object[] { 7.25d, 123456.789d };
                case TypeCode.Char: return new object[] { (char)7, '中' };
                default: return Array.Empty<object>();
            }
        }

        /// <summary>For booleans the sentinel is the complement of the
        /// baseline value.</summary>
        private static object Toggle(object sentinel, object baselineValue)
        {
            // Example: with a baseline value of true, the boolean sentinel becomes false. A
            // non-boolean sentinel is returned as it is.
            if (sentinel is bool && baselineValue is bool b) return !b;
            return sentinel;
        }

        /// <summary>
        /// Byte-wise comparison, where arrays of different lengths are never equal.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private static byte[] Head(byte[] source, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(source, bytes, length);
            return bytes;
        }

        private static int ChangedRegions(byte[] before, byte[] after)
        {
            // Counts runs of differing bytes. For example, 00 11 22 33 against 00 AA 22 BB gives 2
            // regions. A length change returns -1.
            if (before.Length != after.Length) return -1;
            int regions = 0;
            bool inside = false;
            for (int i = 0; i < before.Length; i++)
            {
                bool differs = before[i] != after[i];
                if (differs && !inside) regions++;
                inside = differs;
            }

            return regions;
        }

        private static int FirstDifference(byte[] a, byte[] b)
        {
            // Returns the first differing index, or the shorter length when one array is a prefix
            // of the other.
            int limit = Math.Min(a.Length, b.Length);
            for (int i = 0; i < limit; i++)
                if (a[i] != b[i]) return i;
            return limit;
        }

        private static string Format(object value)
        {
            // A char prints as its code point, for example (char)7 becomes "U+0007". Formattable
            // values use the invariant culture.
            if (value == null) return "null";
            if (value is char c) return string.Format("U+{0:X4}", (int)c);
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString() ?? string.Empty;
        }

        private static string Describe(Exception ex)
        {
            // Line breaks become spaces and the message is cut to 160 characters plus "...", so
            // each description fits on one note or progress line.
            string text = ex.Message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            return ex.GetType().Name + ": " + (text.Length > 160 ? text.Substring(0, 160) + "..." : text);
        }
    }
}
