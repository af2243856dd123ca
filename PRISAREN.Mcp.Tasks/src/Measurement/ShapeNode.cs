using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Mcp.Tasks.Measurement
{
    /// <summary>
    /// A node of the graph shape a model type exposes. Its normalized path uses
    /// the same notation rendered leaves use — <c>.member</c>, <c>#len</c> —
    /// except that array elements are keyed by the literal <c>[*]</c> instead
    /// of a concrete index, so one node stands for every element.
    /// </summary>
    internal sealed class ShapeNode
    {
        public ShapeNode(string name, string norm, Type type, NodeKind kind,
                         Func<object, object> get, Action<object, object> set)
        {
            Name = name;
            Norm = norm;
            Type = type;
            Kind = kind;
            Get = get;
            Set = set;
        }

        public string Name { get; }
        public string Norm { get; }
        public Type Type { get; }
        public NodeKind Kind { get; }
        public Func<object, object> Get { get; }
        public Action<object, object> Set { get; }

        /// <summary>Member nodes of an object node.</summary>
        public ShapeNode[] Children { get; set; } = Array.Empty<ShapeNode>();

        /// <summary>Index into <see cref="GraphShape.LeafNodes"/>; -1 for non-leaves.</summary>
        public int LeafId { get; set; } = -1;

        /// <summary>Element node of an array node.</summary>
        public ShapeNode Element { get; set; }

        /// <summary>First value seen for this leaf on the default-inflated graph.</summary>
        public object CtorDefault { get; set; }
    }

    /// <summary>
    /// One concrete path enumerated by <see cref="GraphShape.Leaves"/>, already
    /// navigable against its own graph.
    /// </summary>
    internal sealed class Leaf
    {
        public Leaf(string path, ShapeNode node, Func<object> get, Action<object> set)
        {
            Path = path;
            Node = node;
            Get = get;
            Set = set;
        }

        public string Path { get; }
        public ShapeNode Node { get; }
        public Func<object> Get { get; }
        public Action<object> Set { get; }

        /// <summary>Normalized shape identity (<see cref="ShapeNode.Norm"/>).</summary>
        public string Norm { get { return Node.Norm; } }
    }

    /// <summary>
    /// Reflection shape of a parsed model graph: the leaf paths it offers, and
    /// how leaf addresses resolve against a live graph.
    /// </summary>
    internal sealed class GraphShape
    {
        /// <summary>Hard stop against graph cycles.</summary>
        private const int MaxDepth = 12;

        private GraphShape(ShapeNode root, List<ShapeNode> leaves)
        {
            Root = root;
            LeafNodes = leaves;
        }

        /// <summary>Root type node (the parsed record itself).</summary>
        public ShapeNode Root { get; }

        /// <summary>
        /// Leaf nodes in first-seen order, indexed by <see cref="ShapeNode.LeafId"/>.
        /// </summary>
        public IReadOnlyList<ShapeNode> LeafNodes { get; }

        /// <summary>True for types that render as one leaf.</summary>
        public static bool IsLeafType(Type type)
        {
            return ParserMembers.IsLeafType(type);
        }

        /// <summary>Builds and default-inflates the shape from the root type.</summary>
        public static GraphShape Build(Type rootType)
        {
            var leaves = new List<ShapeNode>();
            var shape = new GraphShape(
                new ShapeNode(rootType.Name, string.Empty, rootType, NodeKind.Object, null, null)
                { Children = BuildChildren(rootType, string.Empty, leaves, 0) },
                leaves);

            // A default instance with every object and array row filled in
            // records each leaf's constructor default.
            object root = Activator.CreateInstance(rootType);
            Inflate(root, 0);
            // Only the first value per node is kept. Inflation gives arrays a single row, so for
            // most leaves that is the only value.
            shape.Visit(root, (node, value) => { if (node.CtorDefault == null) node.CtorDefault = value; });
            return shape;
        }

        private static ShapeNode[] BuildChildren(Type type, string prefix, List<ShapeNode> leaves, int depth)
        {
            // Recursion is cut off by throwing. Types nested deeper than MaxDepth cannot be shaped
            // at all.
            if (depth > MaxDepth)
                throw new InvalidOperationException("Graph shape deeper than " + MaxDepth + " at '" + prefix + "'.");
            var list = new List<ShapeNode>();
            foreach (ParserMember member in ParserMembers.Of(type))
            {
                // The root prefix is empty, so top-level norms carry no leading dot. Example:
                // "A.B".
                string norm = prefix.Length == 0 ? member.Name : prefix + "." + member.Name;
                list.Add(BuildNode(member.Name, norm, member.Type, member.Get, member.Set, leaves, depth));
            }
            return list.ToArray();
        }

        private static ShapeNode BuildNode(string name, string norm, Type type,
                                           Func<object, object> get, Action<object, object> set,
                                           List<ShapeNode> leaves, int depth)
        {
            if (IsLeafType(type))
            {
                var leaf = new ShapeNode(name, norm, type, NodeKind.Leaf, get, set);
                // LeafId is assigned in first-visit order and so matches the leaf's position in
                // LeafNodes.
                leaf.LeafId = leaves.Count;
                leaves.Add(leaf);
                return leaf;
            }
            if (type.IsArray)
            {
                return new ShapeNode(name, norm, type, NodeKind.Array, get, set)
                {
                    Element = BuildNode("[*]", norm + "[*]", type.GetElementType(), null, null, leaves, depth + 1),
                };
            }
            return new ShapeNode(name, norm, type, NodeKind.Object, get, set)
            {
                Children = BuildChildren(type, norm, leaves, depth + 1),
            };
        }

        #region Default inflation

        /// <summary>
        /// Fills every null object member with a default-constructed instance
        /// and every null or empty array with a single default row, recursing
        /// down to MaxDepth.
        /// </summary>
        private static void Inflate(object obj, int depth)
        {
            // Inflate, unlike BuildChildren, just stops at depth, so deep branches are left
            // uninflated instead of throwing.
            if (depth > MaxDepth) return;
            foreach (ParserMember member in ParserMembers.Of(obj.GetType()))
            {
                if (IsLeafType(member.Type)) continue;
                object value = member.Get(obj);
                if (member.Type.IsArray)
                {
                    var array = (Array)value;
                    // A non-empty array keeps its length, and each existing element is still
                    // inflated.
                    if (array == null || array.Length == 0)
                    {
                        // The new row of a value-type element already holds its default. Reference
                        // elements start null and are filled in by InflateArray.
                        member.Set(obj, array = Array.CreateInstance(member.Type.GetElementType(), 1));
                    }
                    InflateArray(array, depth + 1);
                    continue;
                }
                if (value == null)
                {
                    member.Set(obj, value = Activator.CreateInstance(member.Type));
                }
                Inflate(value, depth + 1);
            }
        }

        private static void InflateArray(Array array, int depth)
        {
            Type element = array.GetType().GetElementType();
            if (IsLeafType(element)) return;
            for (int i = 0; i < array.Length; i++)
            {
                object value = array.GetValue(i);
                if (element.IsArray)
                {
                    var inner = (Array)value;
                    if (inner == null || inner.Length == 0)
                    {
                        array.SetValue(inner = Array.CreateInstance(element.GetElementType(), 1), i);
                    }
                    InflateArray(inner, depth + 1);
                    continue;
                }
                if (value == null)
                {
                    value = Activator.CreateInstance(element);
                    array.SetValue(value, i);
                }
                Inflate(value, depth + 1);
            }
        }

        #endregion

        #region Enumeration and addressing

        /// <summary>
        /// Leaf nodes of <paramref name="graph"/> in pre-order member order —
        /// the same order <see cref="Build"/> first saw them. Null objects and
        /// null arrays are skipped.
        /// </summary>
        public void Visit(object graph, Action<ShapeNode, object> onLeaf)
        {
            foreach (ShapeNode child in Root.Children)
                VisitNode(child, child.Get(graph), onLeaf);
        }

        private static void VisitNode(ShapeNode node, object value, Action<ShapeNode, object> onLeaf)
        {
            switch (node.Kind)
            {
                case NodeKind.Leaf:
                    onLeaf(node, value);
                    return;
                case NodeKind.Array:
                    // A null array is skipped, so it contributes no leaves.
                    if (value is Array array)
                    {
                        ShapeNode element = node.Element;
                        for (int i = 0; i < array.Length; i++) VisitNode(element, array.GetValue(i), onLeaf);
                    }
                    return;
                default:
                    if (value == null) return;
                    foreach (ShapeNode child in node.Children) VisitNode(child, child.Get(value), onLeaf);
                    return;
            }
        }

        /// <summary>The graph's rendered leaf addresses, in discovery order.</summary>
        public List<Leaf> Leaves(object graph)
        {
            var leaves = new List<Leaf>();
            foreach (ShapeNode child in Root.Children)
            {
                // The copies are taken per iteration so that each closure keeps its own node
                // instead of sharing the loop variable.
                object owner = graph;
                ShapeNode node = child;
                Collect(node, node.Name, () => node.Get(owner), value => node.Set(owner, value), leaves);
            }
            return leaves;
        }

        private static void Collect(ShapeNode node, string path, Func<object> get, Action<object> set, List<Leaf> leaves)
        {
            switch (node.Kind)
            {
                case NodeKind.Leaf:
                    leaves.Add(new Leaf(path, node, get, set));
                    return;
                case NodeKind.Array:
                    object value = get();
                    if (value is Array array)
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            // The index is copied so each closure keeps its own index. The
                            // closures also hold this array instance, so replacing the array later
                            // leaves them pointing at the old one.
                            int index = i;
                            Collect(node.Element, path + "[" + index + "]",
                                () => array.GetValue(index), v => array.SetValue(v, index), leaves);
                        }
                    }
                    return;
                default:
                    object obj = get();
                    if (obj != null)
                    {
                        foreach (ShapeNode child in node.Children)
                        {
                            // Getter and setter capture this obj, so a leaf stays bound to the
                            // instance it was found on.
                            ShapeNode member = child;
                            Collect(member, path + "." + member.Name,
                                () => member.Get(obj), v => member.Set(obj, v), leaves);
                        }
                    }
                    return;
            }
        }

        #endregion

        #region Snapshot and diff

        /// <summary>
        /// Values of <paramref name="graph"/> keyed by rendered path: one boxed
        /// value per leaf, a synthetic <c>#len</c> entry per array carrying its
        /// element count (-1 when null), and a <c>#null</c> marker per null
        /// object. The result is the input to <see cref="Diff"/>.
        /// </summary>
        public Dictionary<string, object> Snapshot(object graph)
        {
            var snapshot = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (ShapeNode child in Root.Children) SnapshotNode(child, child.Name, child.Get(graph), snapshot);
            return snapshot;
        }

        private static void SnapshotNode(ShapeNode node, string path, object value, Dictionary<string, object> snapshot)
        {
            switch (node.Kind)
            {
                case NodeKind.Leaf:
                    snapshot[path] = value;
                    return;
                case NodeKind.Array:
                    Array array = value as Array;
                    // -1 tells a null array apart from an empty one (0), so Diff reports null
                    // versus empty as a change.
                    snapshot[path + ParserMembers.LengthSuffix] = array?.Length ?? -1;
                    if (array != null)
                        for (int i = 0; i < array.Length; i++)
                            SnapshotNode(node.Element, path + "[" + i + "]", array.GetValue(i), snapshot);
                    return;
                default:
                    if (value == null)
                    {
                        // A null object records only its marker and none of its children. Filling
                        // it in removes the marker and adds the child paths, and Diff lists them
                        // all.
                        snapshot[path + "#null"] = true;
                        return;
                    }
                    foreach (ShapeNode child in node.Children)
                        SnapshotNode(child, path + "." + child.Name, child.Get(value), snapshot);
                    return;
            }
        }

        /// <summary>
        /// Paths whose values differ, that are missing from
        /// <paramref name="after"/>, or that are new in it.
        /// </summary>
        public static List<string> Diff(Dictionary<string, object> before, Dictionary<string, object> after)
        {
            var changed = new List<string>();
            foreach (KeyValuePair<string, object> pair in before)
            {
                object other;
                // Values are compared with object.Equals on the boxed values. A reference-typed
                // leaf compares by its own Equals; strings compare by value.
                if (!after.TryGetValue(pair.Key, out other) || !Equals(pair.Value, other)) changed.Add(pair.Key);
            }
            foreach (string path in after.Keys) if (!before.ContainsKey(path)) changed.Add(path);
            return changed;
        }

        #endregion

        #region Normalized keys

        /// <summary>
        /// Collapses concrete indices to <c>[*]</c> while keeping every member
        /// name, so a key describes a shape rather than one example's element
        /// positions.
        /// </summary>
        public static string Normalize(string path)
        {
            var sb = new System.Text.StringBuilder(path.Length);
            bool inIndex = false;
            foreach (char c in path)
            {
                // Anything between the brackets is dropped, whatever it contains. Example:
                // "A[3].B" gives "A[*].B".
                if (c == '[') { inIndex = true; sb.Append("[*"); continue; }
                if (c == ']') { inIndex = false; sb.Append(']'); continue; }
                if (!inIndex) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Top-level member component of a normalized key or rendered path.</summary>
        public static string TopMember(string path)
        {
            // Example: "A[0].B#len" gives "A".
            int cut = path.IndexOfAny(new[] { '.', '[', '#' });
            return cut < 0 ? path : path.Substring(0, cut);
        }

        #endregion
    }
}
