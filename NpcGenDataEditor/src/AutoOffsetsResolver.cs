/*
 * Derives coordinate memory offsets for a running process by running the helper's scancoords
 * command with the process id and parsing its JSON reply. TryAutoDetect rejects an exited process,
 * a missing helper, empty output, output that starts with FAIL and a reply without ok set to true.
 * It then resolves the root pointer address from moduleBase, rootRva and rootAddress and reads two
 * pointer-chain steps and the position and direction bases. From these it builds a
 * CoordinateOffsets whose three axis fields sit 4 apart. Hex strings go through the two private
 * helpers, and any parse exception is logged and returns false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Serilog;

namespace NpcGenDataEditor
{
    public static class AutoOffsetsResolver
    {
        public sealed class AutoOffsetsResult
        {
            public CoordinateOffsets Offsets { get; set; }
            public double Confidence { get; set; }
            public int PointerSize { get; set; }
            public long RootRva { get; set; }
            public string RawJson { get; set; } = null;
        }

        public static bool TryAutoDetect(Process process, string helperExePath,
                                         out AutoOffsetsResult result, int timeoutMs = 15000,
                                         CancellationToken cancellation = default)
        {
            // Filled first so that every false return still hands back a non-null result with zero
            // confidence and no raw reply.
            result = new AutoOffsetsResult {
                Offsets = default(CoordinateOffsets),
                Confidence = 0.0,
                RawJson = null
            };

            if (process == null || process.HasExited) {
                return false;
            }

            if (string.IsNullOrWhiteSpace(helperExePath) || !File.Exists(helperExePath)) {
                return false;
            }

            string output;
            try {
                output = GameCoordinateReader
                    .ExecuteAsync(helperExePath,
                                  FormattableString.Invariant($"scancoords {process.Id}"),
                                  cancellation, timeoutMs)
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex) {
                Log.Warning(ex, "Coordinate scan could not complete for pid {ProcessId}", process.Id);
                return false;
            }

            // A null reply is treated as empty, and trimming lets the FAIL prefix test and the
            // JSON parser see the reply without surrounding whitespace.
            output = (output ?? string.Empty).Trim();
            if (output.Length == 0) {
                return false;
            }

            if (output.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            try {
                using JsonDocument doc = JsonDocument.Parse(output);
                JsonElement root = doc.RootElement;

                bool ok = false;
                // A missing ok property counts as failure; a non-boolean value makes GetBoolean
                // throw, and the catch below turns that into false.
                if (root.TryGetProperty("ok", out JsonElement okEl)) {
                    ok = okEl.GetBoolean();
                }
                if (!ok) {
                    return false;
                }

                int pointerSize = 0;
                if (root.TryGetProperty("pointerSize", out JsonElement ptrEl)) {
                    pointerSize = ptrEl.GetInt32();
                }

                // Each flag is true only when the property exists, is non-blank and parses to a
                // nonzero hex value or is literally 0x0.
                bool hasModuleBase = TryParseHexUlong(root, "moduleBase", out ulong moduleBase);
                bool hasRootRva = TryParseHexUlong(root, "rootRva", out ulong rootRva);
                bool hasRootAddress = TryParseHexUlong(root, "rootAddress", out ulong rootAddress);

                ulong rootPointerAddress;
                long rootRvaSigned;
                // The sources are tried in this order. For example, moduleBase 0x400000 with
                // rootRva 0x1A2B0 gives root pointer address 0x41A2B0 and RVA 0x1A2B0, while
                // moduleBase with rootAddress derives the RVA by subtraction.
                if (hasModuleBase && hasRootRva) {
                    rootPointerAddress = moduleBase + rootRva;
                    rootRvaSigned = (long)rootRva;
                }
                else if (hasModuleBase && hasRootAddress) {
                    rootPointerAddress = rootAddress;
                    rootRvaSigned = (long)(rootAddress - moduleBase);
                }
                else if (hasRootAddress) {
                    // Absolute-only output: no module-relative offset available.
                    rootPointerAddress = rootAddress;
                    rootRvaSigned = 0L;
                }
                else {
                    return false;
                }

                // At least two chain entries are required; only the first two are read, and they
                // follow the absolute root address in baseChain.
                if (!root.TryGetProperty("chain", out JsonElement chainEl) || chainEl.GetArrayLength() < 2) {
                    return false;
                }

                // Entries that do not parse as hex become 0 rather than failing, while a
                // non-string entry makes GetString throw into the catch below.
                int offset00 = (int)ParseHexUlong(chainEl[0].GetString());
                int offset01 = (int)ParseHexUlong(chainEl[1].GetString());

                // GetProperty throws when posBase or dirBase is absent, which the catch turns into
                // false.
                int posBase = (int)ParseHexUlong(root.GetProperty("posBase").GetString());
                int dirBase = (int)ParseHexUlong(root.GetProperty("dirBase").GetString());

                double confidence = 0.0;
                if (root.TryGetProperty("confidence", out JsonElement confEl)) {
                    confidence = confEl.GetDouble();
                }

                // The axes are spaced 4 apart from each base; for example, posBase 0x30 gives posX
                // 0x30, posY 0x34 and posZ 0x38.
                CoordinateOffsets offsets = new CoordinateOffsets {
                    baseChain = new long[] { (long)rootPointerAddress, offset00, offset01 },
                    posX = posBase,
                    posY = posBase + 4,
                    posZ = posBase + 8,
                    dirX = dirBase,
                    dirY = dirBase + 4,
                    dirZ = dirBase + 8
                };

                result = new AutoOffsetsResult {
                    Offsets = offsets,
                    Confidence = confidence,
                    PointerSize = pointerSize,
                    RootRva = (long)rootRvaSigned,
                    RawJson = output
                };

                return true;
            }
            catch (Exception ex) {
                Log.Warning(ex, "Failed to parse scancoords output");
                return false;
            }
        }

        /// <summary>
        /// Unlike ParseHexUlong, this separates absence from zero. It returns false for a missing
        /// or blank property, and for text that parses to 0 unless that text is exactly 0x0
        /// (ignoring case), so "0", "0x00" and unparsable text all count as absent.
        /// </summary>
        private static bool TryParseHexUlong(JsonElement root, string propertyName, out ulong value)
        {
            value = 0UL;
            if (!root.TryGetProperty(propertyName, out JsonElement el)) {
                return false;
            }

            string text = el.GetString();
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            value = ParseHexUlong(text);
            return value != 0UL || string.Equals(text, "0x0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips an optional 0x or 0X prefix and surrounding whitespace, then parses the rest as
        /// invariant hexadecimal. Blank, unparsable or overflowing text returns 0; for example,
        /// "0x1F" gives 31 and "zz" gives 0.
        /// </summary>
        private static ulong ParseHexUlong(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) {
                return 0UL;
            }

            string trimmed = text.Trim();
            if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                trimmed = trimmed.Substring(2);
            }

            if (ulong.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong v)) {
                return v;
            }

            return 0UL;
        }
    }
}
