/*
 * Edits JSON or JSONC configuration text at the byte level, so comments, layout and keys outside
 * the touched span stay as they were. Each entry point turns blank text into "{}", encodes it as
 * UTF-8 and validates it as an object without duplicate keys. It then walks a property path with
 * ReadObject, which records absolute byte spans for one object's properties. Values are set,
 * inserted or removed through the recursive SetAt, or appended to an array. Edits are spliced in
 * with Replace, commas are located with FindComma, and the result is validated again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Ai.Installation
{
    public static class JsonConfig
    {
        /// <summary>
        /// Each path step re-reads the object starting at the previous property's value, so every
        /// intermediate value must be an object or ReadObject throws. A missing segment yields
        /// null, and the final value is parsed from its exact byte span. An empty path skips the
        /// loop and throws.
        /// </summary>
        public static JToken? Get(string text, params string[] path)
        {
            var bytes = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(text) ? "{}" : text); Validate(bytes);
            int offset = 0;
            for (int i = 0; i < path.Length; i++)
            {
                // Validate has already rejected duplicate keys, so SingleOrDefault cannot find two
                // matches.
                var property = ReadObject(bytes, offset).Properties.SingleOrDefault(p => p.Name == path[i]);
                if (property == null) return null;
                if (i == path.Length - 1)
                    return JToken.Parse(Encoding.UTF8.GetString(bytes, property.ValueStart, property.End - property.ValueStart));
                offset = property.ValueStart;
            }

            throw new ArgumentException("Property path is required.");
        }

        public static string Set(string text, JToken? value, params string[] path)
        {
            return SetTracked(text, value, path).Text;
        }

        /// <summary>
        /// Validating the output as well means an edit that produces invalid JSON or a duplicate
        /// key throws instead of returning text. InsertOffset stays -1 unless a missing property
        /// was inserted.
        /// </summary>
        internal static JsonEdit SetTracked(string text, JToken? value, params string[] path)
        {
            var bytes = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            Validate(bytes);
            var result = SetAt(bytes, 0, path, 0, value);
            Validate(result.Bytes);
            return new JsonEdit { Text = Encoding.UTF8.GetString(result.Bytes), InsertOffset = result.InsertOffset, InsertedBytes = result.InsertedBytes };
        }

        /// <summary>
        /// Every path segment must exist and the last must hold an array. The item goes just before
        /// the closing bracket. For "[1, 2]" the result is "[1, 2,{...}]", and for "[1, 2,]" the
        /// existing trailing comma is reused, giving the same text.
        /// </summary>
        internal static JsonEdit InsertArrayItem(string text, JToken item, params string[] path)
        {
            var bytes = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            Validate(bytes);
            if (path.Length == 0) throw new ArgumentException("Property path is required.");
            int offset = 0;
            PropertySpan? property = null;
            for (int i = 0; i < path.Length; i++)
            {
                property = ReadObject(bytes, offset).Properties.SingleOrDefault(p => p.Name == path[i]);
                if (property == null) throw new InvalidDataException("The agent configuration is missing the expected array: " + string.Join(".", path));
                offset = property.ValueStart;
            }

            var array = ReadArray(bytes, property!.ValueStart);
            bool hasComma = array.HasElements && FindComma(bytes, array.LastElementEnd, array.End) >= 0;
            string insertion = (array.HasElements && !hasComma ? "," : "") + item.ToString(Formatting.None);
            var result = Replace(bytes, array.End, array.End, insertion);
            Validate(result);
            return new JsonEdit { Text = Encoding.UTF8.GetString(result), InsertOffset = array.End, InsertedBytes = Encoding.UTF8.GetBytes(insertion) };
        }

        /// <summary>
        /// A missing property with a null value leaves the bytes unchanged. A missing property with
        /// a value is inserted. An existing property is recursed into, replaced, or removed when
        /// the value is null.
        /// </summary>
        private static EditResult SetAt(byte[] bytes, int start, string[] path, int index, JToken? value)
        {
            var obj = ReadObject(bytes, start);
            var property = obj.Properties.SingleOrDefault(p => p.Name == path[index]);
            if (property == null)
            {
                if (value == null) return new EditResult { Bytes = bytes };
                var clone = value.DeepClone();
                // Wraps from the innermost segment outward. With path ["a","b","c"] and only "a"
                // present, index is 1, so the clone becomes {"c": value} and is inserted under
                // "b".
                for (int i = path.Length - 1; i > index; i--) clone = new JObject { [path[i]] = clone };
                int insertAt = obj.End;
                // A trailing comma after the last property is allowed, so one is added only when
                // none already follows.
                bool hasComma = obj.Properties.Count > 0 && FindComma(bytes, obj.Properties.Last().End, obj.End) >= 0;
                string insertion = (obj.Properties.Count > 0 && !hasComma ? "," : "") + "\n  " + JsonConvert.ToString(path[index]) + ": " + clone.ToString(Formatting.None) + "\n";
                return new EditResult { Bytes = Replace(bytes, insertAt, insertAt, insertion), InsertOffset = insertAt, InsertedBytes = Encoding.UTF8.GetBytes(insertion) };
            }

            if (index < path.Length - 1) return SetAt(bytes, property.ValueStart, path, index + 1, value);
            // Only the value span is replaced, so the key and the surrounding whitespace and
            // comments are kept.
            if (value != null) return new EditResult { Bytes = Replace(bytes, property.ValueStart, property.End, value.ToString(Formatting.None)) };

            // propertyCount holds the index of the property within its object.
            int propertyCount = obj.Properties.IndexOf(property);
            int remove = property.Start;
            int end = property.End;
            // Searches only between this property's end and the next property's start, or the
            // closing brace, so a comma is taken only if it belongs to this property.
            int comma = FindComma(bytes, end, propertyCount + 1 < obj.Properties.Count ? obj.Properties[propertyCount + 1].Start : obj.End);
            if (comma >= 0) end = comma + 1;
            else if (propertyCount > 0)
            {
                int previousComma = FindComma(bytes, obj.Properties[propertyCount - 1].End, remove);
                var result = Replace(bytes, remove, end, "");
                return new EditResult { Bytes = Replace(result, previousComma, previousComma + 1, "") };
            }

            return new EditResult { Bytes = Replace(bytes, remove, end, "") };
        }

        /// <summary>
        /// Reader token indexes are relative to the slice, so offset is added to each. Skip moves
        /// past a whole value, which makes BytesConsumed the absolute end of that value. End is the
        /// position of the closing brace.
        /// </summary>
        private static ObjectSpan ReadObject(byte[] bytes, int offset)
        {
            var reader = new Utf8JsonReader(new ReadOnlySpan<byte>(bytes, offset, bytes.Length - offset), Options);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("Expected a JSON object in the agent configuration.");
            var obj = new ObjectSpan();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName) throw new InvalidDataException("Invalid agent configuration.");
                var property = new PropertySpan { Name = reader.GetString()!, Start = offset + (int)reader.TokenStartIndex };
                if (!reader.Read()) throw new InvalidDataException("Incomplete agent configuration.");
                property.ValueStart = offset + (int)reader.TokenStartIndex;
                reader.Skip();
                property.End = offset + (int)reader.BytesConsumed;
                obj.Properties.Add(property);
            }
            obj.End = offset + (int)reader.TokenStartIndex;
            return obj;
        }

        /// <summary>
        /// Start is at the key token, ValueStart at the value's first byte, and End just past the
        /// value.
        /// </summary>
        private sealed class PropertySpan { public string Name = ""; public int Start, ValueStart, End; }
        private sealed class ObjectSpan { public readonly List<PropertySpan> Properties = new List<PropertySpan>(); public int End; }

        /// <summary>
        /// LastElementEnd starts right after the opening bracket, so it is defined even for an
        /// empty array. End is the position of the closing bracket.
        /// </summary>
        private static ArraySpan ReadArray(byte[] bytes, int offset)
        {
            var reader = new Utf8JsonReader(new ReadOnlySpan<byte>(bytes, offset, bytes.Length - offset), Options);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartArray) throw new InvalidDataException("Expected a JSON array in the agent configuration.");
            var result = new ArraySpan { LastElementEnd = offset + (int)reader.BytesConsumed };
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                reader.Skip();
                result.HasElements = true;
                result.LastElementEnd = offset + (int)reader.BytesConsumed;
            }

            result.End = offset + (int)reader.TokenStartIndex;
            return result;
        }

        private sealed class ArraySpan { public int End, LastElementEnd; public bool HasElements; }
        /// <summary>
        /// These settings match Validate's document options, so any text that passes validation can
        /// also be read here.
        /// </summary>
        private static JsonReaderOptions Options { get { return new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 }; } }

        /// <summary>
        /// Only JsonException is translated into the message shown. The InvalidDataException for a
        /// non-object root passes through unchanged.
        /// </summary>
        private static void Validate(byte[] bytes)
        {
            try
            {
                using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 });
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a JSON object.");
                ValidateKeys(document.RootElement);
            }
            catch (System.Text.Json.JsonException) { throw new InvalidDataException("The agent configuration contains invalid JSON/JSONC. Repair it before installing PRISAREN MCP."); }
        }

        /// <summary>
        /// Keys are compared ordinally, so keys differing only in case count as distinct. Objects
        /// nested in arrays are checked too.
        /// </summary>
        private static void ValidateKeys(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!keys.Add(property.Name)) throw new InvalidDataException("Duplicate keys in the agent configuration.");
                    ValidateKeys(property.Value);
                }
            }
            else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) ValidateKeys(item);
        }

        /// <summary>
        /// Returns the first comma in [from, to) that lies outside comments, or -1. The scanned
        /// regions sit between values, so only whitespace, comments and commas occur there.
        /// </summary>
        private static int FindComma(byte[] bytes, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (bytes[i] == (byte)',') return i;
                if (bytes[i] == (byte)'/' && i + 1 < to)
                {
                    if (bytes[i + 1] == (byte)'/') { while (i < to && bytes[i] != (byte)'\n') i++; }
                    else if (bytes[i + 1] == (byte)'*') { i += 2; while (i + 1 < to && !(bytes[i] == (byte)'*' && bytes[i + 1] == (byte)'/')) i++; i++; }
                }
            }
            return -1;
        }

        /// <summary>
        /// InsertOffset is a byte offset into the UTF-8 encoding of the input text, and it is -1
        /// when nothing was inserted.
        /// </summary>
        internal sealed class JsonEdit
        {
            public string Text = "";
            public int InsertOffset = -1;
            public byte[] InsertedBytes = Array.Empty<byte>();
        }

        private sealed class EditResult { public byte[] Bytes = Array.Empty<byte>(); public int InsertOffset = -1; public byte[] InsertedBytes = Array.Empty<byte>(); }
        /// <summary>
        /// Builds a new array with [from, to) replaced. For "{}" with from=1, to=1 and text "x",
        /// the result is "{x}". A negative from or an inverted range throws.
        /// </summary>
        private static byte[] Replace(byte[] bytes, int from, int to, string text)
        {
            if (from < 0 || to < from) throw new InvalidDataException("Cannot safely edit agent JSON.");
            var replacement = Encoding.UTF8.GetBytes(text);
            var result = new byte[bytes.Length - (to - from) + replacement.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, from);
            Buffer.BlockCopy(replacement, 0, result, from, replacement.Length);
            Buffer.BlockCopy(bytes, to, result, from + replacement.Length, bytes.Length - to);
            return result;
        }
    }
}
