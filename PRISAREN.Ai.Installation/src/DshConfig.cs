/*
 * Edits a YAML patch list as raw text, so existing formatting and comments survive, by adding or
 * removing one managed list item built from a compact JSON entry. Parse reads the text twice:
 * first as a YamlDotNet event stream to record the character offsets of every collection and of
 * the root's closing event, then as a node tree so the content can be inspected. Insert and Remove
 * use Owns to find managed items anywhere in that tree and splice the text at the recorded
 * offsets. Each of them parses the result again, so an edit that breaks the YAML throws instead of
 * being returned.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace PRISAREN.Ai.Installation
{
    internal static class DshConfig
    {
        /// <summary>
        /// Marker id written by Entry. Owns also counts two other id and serverName values as
        /// managed, so Insert refuses when any of them is present, and Remove throws unless the
        /// managed item matches the entry exactly.
        /// </summary>
        private const string Id = "prisaren-mcp";
        internal static string Entry(string pluginDirectory, string connectionPath)
        {
            return new JObject { ["insert"] = new JArray(new JObject { ["id"] = Id, ["name"] = new System.Uri(Path.Combine(pluginDirectory, "index.js")).AbsoluteUri, ["config"] = new JObject { ["connectionFile"] = connectionPath } }) }.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Root is the top-level patch list. Close is the character offset where the outermost
        /// collection's closing event starts. Ends maps each collection's start offset to the end
        /// offset of its closing event, one character further for flow collections.
        /// </summary>
        private sealed class Document { internal YamlSequenceNode Root; internal int Close; internal System.Collections.Generic.Dictionary<long, int> Ends = new System.Collections.Generic.Dictionary<long, int>(); }
        private static Document Parse(string text)
        {
            try
            {
                var events = new Parser(new StringReader(text));
                var document = new Document();
                // Each entry is an open collection: its start offset and whether it uses flow
                // style. Every end event pops the innermost open start, so nested collections pair
                // correctly.
                var scopes = new System.Collections.Generic.Stack<(long Start, bool Flow)>();
                while (events.MoveNext())
                {
                    // Any alias makes parsing fail, so documents that use anchors and aliases are
                    // never edited.
                    if (events.Current is AnchorAlias) throw new InvalidDataException("DeepSeek Harness patch aliases must be expanded before changing PRISAREN MCP.");
                    if (events.Current is MappingStart map) scopes.Push((map.Start.Index, map.Style == MappingStyle.Flow));
                    if (events.Current is SequenceStart seq) scopes.Push((seq.Start.Index, seq.Style == SequenceStyle.Flow));
                    if (events.Current is MappingEnd || events.Current is SequenceEnd)
                    {
                        var scope = scopes.Pop();
                        document.Ends[scope.Start] = checked((int)events.Current.End.Index) + (scope.Flow ? 1 : 0);
                        // This is overwritten each time nesting returns to depth zero; with a
                        // single document it ends as the root's closing offset.
                        if (scopes.Count == 0) document.Close = checked((int)events.Current.Start.Index);
                    }
                }
                // The second pass builds the node tree used by Owns and Equals. Text that yields
                // no document, such as empty text, returns null.
                var load = new YamlStream();
                load.Load(new StringReader(text));
                if (load.Documents.Count == 0) return null;
                // Several documents, or a single root that is not a sequence, are refused.
                if (load.Documents.Count != 1 || !(load.Documents[0].RootNode is YamlSequenceNode patch)) throw new InvalidDataException("DeepSeek Harness cordis.patch.yml must contain one YAML patch list.");
                document.Root = patch;
                return document;
            }
            catch (YamlException) { throw new InvalidDataException("DeepSeek Harness cordis.patch.yml is invalid. Repair it before changing PRISAREN MCP."); }
        }
        private static YamlNode Value(YamlMappingNode map, string key)
        {
            return map.Children.TryGetValue(new YamlScalarNode(key), out var value) ? value : null;
        }
        private static bool Scalar(YamlNode node, string value)
        {
            return node is YamlScalarNode scalar && scalar.Value == value;
        }
        private static bool Owns(YamlNode node)
        {
            // The search is recursive: a mapping at any depth carrying one of the three marker
            // values makes every node that encloses it count as managed. A scalar never matches on
            // its own.
            if (node is YamlMappingNode map) return Scalar(Value(map, "id"), Id) || Scalar(Value(map, "id"), "prisaren-ai") || Scalar(Value(map, "serverName"), "prisaren") || map.Children.Values.Any(Owns);
            if (node is YamlSequenceNode sequence) return sequence.Children.Any(Owns);
            return false;
        }
        internal static JsonConfig.JsonEdit Insert(string text, string entry)
        {
            var document = Parse(text);
            var patch = document == null ? null : document.Root;
            // Any managed content already present makes Insert refuse, so it never adds a second
            // entry.
            if (patch != null && Owns(patch)) throw Conflict();
            int offset;
            string addition;
            // For a flow list, the entry is spliced in just before the closing bracket. For "[]",
            // Close is 1 and there are no children, so no comma is added and the text becomes
            // "[\n{...}\n]".
            if (patch != null && patch.Style == SequenceStyle.Flow)
            {
                offset = document.Close;
                if (offset < 0 || text[offset] != ']') throw Conflict();
                // This is the end offset of the last existing item. A comma is prefixed only when
                // none follows that item outside comments, so an existing trailing comma is
                // reused.
                var tail = patch.Children.Count == 0 ? offset : document.Ends[patch.Children.Last().Start.Index];
                addition = (patch.Children.Count > 0 && Comma(text, tail, offset) < 0 ? "," : "") + "\n" + entry + "\n";
            }
            else
            {
                // For a block list, or when there is no document, a new "- " item is appended at
                // the root's end, or at the end of the text when there is no root. A newline is
                // prefixed when the preceding line is unterminated; empty text becomes "-
                // {...}\n".
                offset = patch == null ? text.Length : document.Close;
                addition = (offset > 0 && text[offset - 1] != '\n' ? "\n" : "") + "- " + entry + "\n";
            }
            var updated = text.Insert(offset, addition);
            // Reparsing validates the result: a splice that produces invalid YAML throws here,
            // before anything is returned.
            Parse(updated);
            // The offset is the UTF-8 byte count of the text before the splice, so any non-ASCII
            // characters earlier in the file push it past the character offset.
            return new JsonConfig.JsonEdit { Text = updated, InsertOffset = System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, offset)), InsertedBytes = System.Text.Encoding.UTF8.GetBytes(addition) };
        }
        internal static string Remove(string text, string entry)
        {
            var document = Parse(text);
            // The text comes back unchanged when there is no document or, below, no managed item.
            if (document == null) return text;
            var patch = document.Root;
            var managed = patch.Children.Where(Owns).ToArray();
            if (managed.Length == 0) return text;
            // The expected node is parsed from the entry wrapped as a one-item flow list. Exactly
            // one managed item must exist and must equal it under Equals; otherwise Conflict is
            // thrown.
            var expectedNode = Parse("[" + entry + "]").Root.Children[0];
            if (managed.Length != 1 || !managed[0].Equals(expectedNode)) throw Conflict();
            var node = managed[0];
            int start = checked((int)node.Start.Index);
            int end = document.Ends[node.Start.Index];
            string updated;
            if (patch.Style == SequenceStyle.Flow)
            {
                var index = patch.Children.IndexOf(node);
                // This picks the separating comma: the one before the item when it has a
                // predecessor, otherwise the one after it, up to the next item or the closing
                // bracket. In "[a, b]" that is the comma after a, whether a or b is being removed.
                var comma = index > 0
                    ? Comma(text, document.Ends[patch.Children[index - 1].Start.Index], start)
                    : Comma(text, end, index + 1 < patch.Children.Count ? checked((int)patch.Children[index + 1].Start.Index) : document.Close);
                updated = text.Remove(start, end - start);
                // A comma after the removed span has moved left by the span's length, hence the
                // adjustment.
                if (comma >= 0) updated = updated.Remove(comma < start ? comma : comma - (end - start), 1);
            }
            else
            {
                // For a block item, the removal extends back to the dash that starts the line. The
                // item must begin at column zero, otherwise Conflict is thrown.
                var begin = text.LastIndexOf("\n-", start, System.StringComparison.Ordinal);
                start = begin >= 0 ? begin + 1 : 0;
                if (text[start] != '-') throw Conflict();
                updated = text.Remove(start, end - start);
            }
            Parse(updated);
            return updated;
        }
        /// <summary>
        /// Returns the offset of the first comma in [start, end) that is not inside a # comment,
        /// where a comment runs to the end of its line; returns -1 when there is none.
        /// </summary>
        private static int Comma(string text, int start, int end)
        {
            bool comment = false;
            for (int i = start; i < end; i++)
            {
                if (text[i] == '\n' || text[i] == '\r') comment = false;
                else if (text[i] == '#') comment = true;
                else if (!comment && text[i] == ',') return i;
            }
            return -1;
        }
        internal static bool IsEmpty(string text)
        {
            var document = Parse(text);
            // Text with no document counts as empty only if it is whitespace. A parsed list counts
            // as empty only if it has no items and the trimmed text is exactly "[]", so comments
            // or any other formatting return false.
            return document == null ? string.IsNullOrWhiteSpace(text) : document.Root.Children.Count == 0 && text.Trim() == "[]";
        }
        private static InvalidDataException Conflict() { return new InvalidDataException("DeepSeek Harness already contains an unmanaged or edited PRISAREN MCP patch. Preserve it and resolve the conflict before changing the installation."); }
    }
}
