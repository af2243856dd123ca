/*
 * Plain data records describe an export: fields, which may carry reference targets or enum value
 * lists, and usage records that pair a source and type with optional detail objects. Each
 * constructor checks its required arguments and throws before any property is stored, while the
 * optional details are settable properties that stay null until assigned. Sequences passed in are
 * copied with ToArray at construction, so later changes to the caller's collection are not seen.
 * The classes share no state; they only hold references to one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Export.Elements {
    /// <summary>
    /// Index must be zero or more, and Name, Caption and SourceType must be non-null, though empty
    /// strings pass. Reference and Enum stay null unless set after construction.
    /// </summary>
    public sealed class ExportField {
        public ExportField(int index, string name, string caption, ExportValueType type, string sourceType) {
            // A negative index such as -1 throws ArgumentOutOfRangeException here, before any name
            // argument is checked.
            if (index < 0) {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            Index = index;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Caption = caption ?? throw new ArgumentNullException(nameof(caption));
            Type = type;
            SourceType = sourceType ?? throw new ArgumentNullException(nameof(sourceType));
        }

        public int Index { get; }
        public string Name { get; }
        public string Caption { get; }
        public ExportValueType Type { get; }
        public string SourceType { get; }
        public ExportReference Reference { get; set; }
        public ExportEnum Enum { get; set; }
    }

    public sealed class ExportReference {
        public ExportReference(IEnumerable<ExportReferenceTarget> targets) {
            // ToArray takes a snapshot, so a lazy query is enumerated exactly once, here. Null
            // elements inside the sequence are not rejected.
            Targets = (targets ?? throw new ArgumentNullException(nameof(targets))).ToArray();
        }

        public IReadOnlyList<ExportReferenceTarget> Targets { get; }
    }

    public sealed class ExportReferenceTarget {
        /// <summary>
        /// listIndex is not range-checked, so any int, including a negative one, is stored.
        /// </summary>
        public ExportReferenceTarget(int listIndex, string listName) {
            ListIndex = listIndex;
            ListName = listName ?? throw new ArgumentNullException(nameof(listName));
        }

        public int ListIndex { get; }
        public string ListName { get; }
    }

    public sealed class ExportEnum {
        public ExportEnum(ExportEnumKind kind, IEnumerable<ExportEnumValue> values) {
            Kind = kind;
            // The values are copied here in the same way as reference targets, and duplicate Value
            // entries are not detected.
            Values = (values ?? throw new ArgumentNullException(nameof(values))).ToArray();
        }

        public ExportEnumKind Kind { get; }
        public IReadOnlyList<ExportEnumValue> Values { get; }
    }

    public sealed class ExportEnumValue {
        public ExportEnumValue(long value, string caption) {
            Value = value;
            Caption = caption ?? throw new ArgumentNullException(nameof(caption));
        }

        public long Value { get; }
        public string Caption { get; }
    }

    public sealed class ExportUsage {
        public ExportUsage(string source, string type) {
            // IsNullOrEmpty rejects both null and "", which is stricter than the null-only checks
            // in the other constructors. A whitespace string such as " " still passes.
            if (string.IsNullOrEmpty(source)) {
                throw new ArgumentException("Usage source is required.", nameof(source));
            }

            if (string.IsNullOrEmpty(type)) {
                throw new ArgumentException("Usage type is required.", nameof(type));
            }

            Source = source;
            Type = type;
        }

        public string Source { get; }
        public string Type { get; }
        /// <summary>
        /// Nothing ties these optional parts to Type, so any combination of them, or none, may be
        /// set.
        /// </summary>
        public string Subtype { get; set; }
        public int? ListIndex { get; set; }
        public int? RowIndex { get; set; }
        public ExportUsageItem Item { get; set; }
        public ExportUsageField Field { get; set; }
        public ExportUsageExtra Extra { get; set; }
        public ExportUsageTask Task { get; set; }
        public ExportUsageShopEntry ShopEntry { get; set; }
        public ExportUsageSpawn Spawn { get; set; }
        public ExportUsageDrop Drop { get; set; }
    }

    public sealed class ExportUsageItem {
        public ExportUsageItem(int id, string name) {
            Id = id;
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public int Id { get; }
        public string Name { get; }
    }

    public sealed class ExportUsageField {
        public ExportUsageField(string name, string baseName) {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            BaseName = baseName ?? throw new ArgumentNullException(nameof(baseName));
        }

        /// <summary>
        /// Key has a setter and no check, so it may stay null, while Name and BaseName are fixed at
        /// construction.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; }
        public string BaseName { get; }
    }

    public sealed class ExportUsageExtra {
        public ExportUsageExtra(ExportUsageField field, object value) {
            Field = field ?? throw new ArgumentNullException(nameof(field));
            // Any non-null object is accepted, including boxed numbers. Decoded is filled in
            // separately and may remain null.
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public ExportUsageField Field { get; }
        public object Value { get; }
        public string Decoded { get; set; }
    }

    public sealed class ExportUsageTask {
        public ExportUsageTask(int id, string name) {
            Id = id;
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public int Id { get; }
        public string Name { get; }
        /// <summary>
        /// Count and Probability are nullable, so a missing value is kept distinct from zero.
        /// </summary>
        public int? Count { get; set; }
        public double? Probability { get; set; }
    }

    public sealed class ExportUsageShopEntry {
        public ExportUsageShopEntry(string name, int count) {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Count = count;
        }

        /// <summary>
        /// Id and Price are optional, but Count is required at construction and is not
        /// range-checked.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; }
        public int Count { get; }
        public double? Price { get; set; }
    }

    public sealed class ExportUsageSpawn {
        /// <summary>
        /// None of the numeric arguments is validated, so a negative count, a negative respawn time
        /// or any coordinate is stored as given.
        /// </summary>
        public ExportUsageSpawn(string tag, int instanceId, string area, bool isNpc, int count, int respawnSec, float x, float y, float z) {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            InstanceId = instanceId;
            Area = area ?? throw new ArgumentNullException(nameof(area));
            IsNpc = isNpc;
            Count = count;
            RespawnSec = respawnSec;
            X = x;
            Y = y;
            Z = z;
        }

        public string Tag { get; }
        public int InstanceId { get; }
        public string Area { get; }
        public bool IsNpc { get; }
        public int Count { get; }
        public int RespawnSec { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public sealed class ExportUsageDrop {
        /// <summary>
        /// The probability is not bounds-checked, so a value such as 1.5 or -0.2 is kept as passed.
        /// MonsterId and ItemId are optional.
        /// </summary>
        public ExportUsageDrop(double probability) {
            Probability = probability;
        }

        public int? MonsterId { get; set; }
        public int? ItemId { get; set; }
        public double Probability { get; }
    }
}
