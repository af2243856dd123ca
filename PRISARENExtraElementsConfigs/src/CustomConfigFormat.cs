/*
 * Keeps a per-dataset record of which custom elements config to use, stored as one JSON object in
 * UserData/CustomConfigs.json under the application directory, and defines plain data classes for
 * custom config settings. Resolve and Save both go through Read, which parses the whole file into
 * a case-insensitive dictionary keyed by the dataset's full path. Save holds an exclusive lock
 * file while it reads, edits and rewrites the whole map, writing a uniquely named temporary file
 * first and then swapping it in. Reading and writing both cap the file at 1 MiB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace PRISAREN_Extra.ElementsConfigs {
    /// <summary>
    /// Data holder with no logic of its own; new instances start at format version 1 with empty
    /// definition and assignment collections.
    /// </summary>
    public sealed class CustomConfigSettings {
        public int FormatVersion { get; set; } = 1;
        public string ConfigHash { get; set; }
        public string BaseConfigHash { get; set; }
        public Dictionary<string, CustomValueDefinition> Definitions { get; set; } =
            new Dictionary<string, CustomValueDefinition>();
        public List<FieldAssignment> Assignments { get; set; } = new List<FieldAssignment>();
    }

    public sealed class FieldAssignment {
        public string List { get; set; }
        public string Field { get; set; }
        public string StorageType { get; set; }
        public string Semantic { get; set; }
    }

    public sealed class CustomValueDefinition {
        public bool IsMask { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    public static class CustomConfigBindings {
        /// <summary>
        /// Resolves an exact dataset-key binding. Missing bindings are Server.
        /// </summary>
        public static ElementsConfigSelection Resolve(string applicationDirectory,
                                                      string datasetPath) {
            var bindings = Read(applicationDirectory);
            // Keys are normalized to full paths so relative and absolute forms of the same dataset
            // match; lookup also ignores case because of the comparer set in Read.
            var key = Path.GetFullPath(datasetPath);
            ElementsConfigSelection selection;
            return bindings.TryGetValue(key, out selection)
                       ? selection
                       : ElementsConfigSelection.Server;
        }

        /// <summary>
        /// Persists one raw dataset-key binding atomically while preserving all other keys.
        /// </summary>
        public static void Save(string applicationDirectory,
                                string datasetPath,
                                ElementsConfigSelection selection) {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));
            var path = BindingPath(applicationDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Opening the lock file with FileShare.None makes a second concurrent Save fail with
            // an IOException instead of interleaving its read-modify-write with this one.
            using (new FileStream(path + ".lock", FileMode.OpenOrCreate,
                                  FileAccess.ReadWrite, FileShare.None)) {
                var bindings = Read(applicationDirectory);
                var key = Path.GetFullPath(datasetPath);
                // A non-custom selection removes the key, so Resolve falls back to Server for that
                // dataset afterwards.
                if (selection.IsCustom)
                    bindings[key] = selection;
                else bindings.Remove(key);

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    var root = new JObject();
                    foreach (var pair in bindings) {
                        root.Add(pair.Key, new JObject {
                            ["Game"] = pair.Value.Game,
                            ["RelativePath"] = pair.Value.RelativePath
                        });
                    }
                    var serialized = root.ToString(Formatting.Indented);
                    // The limit matches the one Read enforces, so Save never writes a file that
                    // Read would reject for size.
                    if (Encoding.UTF8.GetByteCount(serialized) > 1024 * 1024)
                        throw new InvalidDataException("Custom config bindings exceed 1 MiB.");
                    File.WriteAllText(temporary, serialized);
                    // Replace is used when a file already exists, and Move only for the first
                    // write, because Move fails if the destination exists.
                    if (File.Exists(path))
                        File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                } finally {
                    // Cleans up the temporary file when writing, replacing or moving failed
                    // partway.
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
            }
        }

        private static string BindingPath(string directory) =>
            Path.Combine(directory, "UserData", "CustomConfigs.json");

        private static Dictionary<string, ElementsConfigSelection> Read(string directory) {
            var path = BindingPath(directory);
            var result = new Dictionary<string, ElementsConfigSelection>(
                StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
                return result;
            if (new FileInfo(path).Length > 1024 * 1024)
                throw new InvalidDataException("Custom config bindings exceed 1 MiB.");
            // Duplicate keys are rejected outright rather than letting a later entry silently win.
            var root = JObject.Parse(File.ReadAllText(path), new JsonLoadSettings {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            foreach (var property in root.Properties()) {
                ElementsConfigSelection selection;
                // A bare string value is accepted and read as a binding with game "PW" and that
                // string as its relative path; Save always writes the object form.
                if (property.Value.Type == JTokenType.String)
                    selection = ElementsConfigSelection.Custom("PW", (string)property.Value);
                else if (property.Value is JObject item && item.Count == 2 &&
                         item["Game"]?.Type == JTokenType.String &&
                         item["RelativePath"]?.Type == JTokenType.String)
                    selection = ElementsConfigSelection.Custom((string)item["Game"],
                                                               (string)item["RelativePath"]);
                else throw new InvalidDataException("Invalid custom config binding: " + property.Name);
                // Add throws if two keys differ only by letter case, since the dictionary treats
                // them as the same key.
                result.Add(property.Name, selection);
            }
            return result;
        }
    }
}
