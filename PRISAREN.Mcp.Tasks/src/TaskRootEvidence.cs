using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRISAREN.Mcp.Tasks
{
	/// <summary>
	/// What the import measured about one root member of a quest file, on one tasks version.
	/// </summary>
	public sealed class TaskRootFieldEvidence
	{
		internal TaskRootFieldEvidence(string norm, string member, string type, TaskFieldState state,
			bool conditional, string detail, IReadOnlyList<string> others)
		{
			Norm = norm; Member = member; Type = type; State = state;
			Conditional = conditional; Detail = detail; Others = others;
		}

		/// <summary>The normalized name of the member.</summary>
		public string Norm { get; }
		/// <summary>The member's item name.</summary>
		public string Member { get; }
		/// <summary>The member's element type.</summary>
		public string Type { get; }
		/// <summary>The state that was measured, exactly as declared.</summary>
		public TaskFieldState State { get; }
		/// <summary>Whether the member is conditional.</summary>
		public bool Conditional { get; }
		/// <summary>The detail recorded for the member.</summary>
		public string Detail { get; }
		/// <summary>The other members recorded for this member.</summary>
		public IReadOnlyList<string> Others { get; }
	}

	/// <summary>The measured root of one tasks version.</summary>
	public sealed class TaskRootVersionEvidence
	{
		private readonly Dictionary<string, TaskRootFieldEvidence> _fields;

		internal TaskRootVersionEvidence(int version, string blockedReason, Dictionary<string, TaskRootFieldEvidence> fields)
		{
			Version = version; BlockedReason = blockedReason; _fields = fields;
		}

		/// <summary>The tasks version number.</summary>
		public int Version { get; }

		/// <summary>Why no writable root column is projected on this version, or null when it is.</summary>
		public string BlockedReason { get; }

		/// <summary>Every root field of this version.</summary>
		public IReadOnlyCollection<TaskRootFieldEvidence> Fields => _fields.Values;

		/// <summary>The evidence of one member, or null when it is not declared.</summary>
		public TaskRootFieldEvidence Find(string norm)
		{
			if (norm == null) throw new ArgumentNullException(nameof(norm));
			TaskRootFieldEvidence evidence;
			return _fields.TryGetValue(norm, out evidence) ? evidence : null;
		}
	}

	/// <summary>
	/// The measured schema truth of the quest root, per supported tasks version.
	/// See <see cref="TaskRootVersionEvidence"/>.
	/// </summary>
	public static class TaskRootEvidence
	{
		internal const string Resource = "PRISAREN.Mcp.Tasks.task-root-evidence.tsv";
		/// <summary>
		/// Loaded once, on first use. With the default thread-safety mode, Lazy also caches an
		/// exception thrown by Load, so a malformed resource fails every later call the same way.
		/// </summary>
		private static readonly Lazy<Dictionary<int, TaskRootVersionEvidence>> Loaded =
			new Lazy<Dictionary<int, TaskRootVersionEvidence>>(Load);

		/// <summary>Every tasks version that was measured.</summary>
		public static IReadOnlyCollection<TaskRootVersionEvidence> All
		{
			get
			{
				// The dictionary gives no order, so a copy is sorted to hand out versions in
				// ascending order.
				var all = new List<TaskRootVersionEvidence>(Loaded.Value.Values);
				all.Sort((a, b) => a.Version.CompareTo(b.Version));
				return all;
			}
		}

		/// <summary>Whether the tasks version was measured AT ALL — NOT whether its root is readable.
		/// A measured version may still have no projectable root column; use
		/// <see cref="TryFor"/> for the readable record and <see cref="UnavailableReason"/> for why not.</summary>
		public static bool IsMeasured(int version) { return Loaded.Value.ContainsKey(version); }

		/// <summary>The MEASURED root of the version, or null when that version was not measured.</summary>
		public static TaskRootVersionEvidence TryFor(int version)
		{
			TaskRootVersionEvidence evidence;
			return Loaded.Value.TryGetValue(version, out evidence) ? evidence : null;
		}

		/// <summary>The root of the version that BEST represents <paramref name="version"/>: the version
		/// itself when it was measured and is not blocked, otherwise the nearest below it that
		/// is not — else the nearest above. A blocked version is never returned here.</summary>
		public static TaskRootVersionEvidence Projectable(int version)
		{
			TaskRootVersionEvidence exact;
			// A version that is measured but blocked is not returned. It falls through to the
			// nearest unblocked neighbour.
			if (Loaded.Value.TryGetValue(version, out exact) && exact.BlockedReason == null) return exact;
			TaskRootVersionEvidence below = null, above = null;
			foreach (var evidence in Loaded.Value.Values)
			{
				if (evidence.BlockedReason != null) continue;
				// Below wins over above. Example: measured 3, 5 and 8, with 5 blocked. A request
				// for 5 or 6 gives 3, and a request for 2 gives 5's neighbour above, which is 3.
				if (evidence.Version <= version)
				{
					if (below == null || evidence.Version > below.Version) below = evidence;
				}
				else if (above == null || evidence.Version < above.Version)
				{
					above = evidence;
				}
			}
			// Null when no version was measured or every measured version is blocked.
			return below ?? above;
		}

		/// <summary>Why no writable root column is projected for this version — the measured reason, or
		/// the fact that the version was not measured at all.</summary>
		public static string UnavailableReason(int version)
		{
			TaskRootVersionEvidence evidence;
			// Only a blocked version gets its recorded reason. Every other version gets the
			// not-measured wording.
			if (Loaded.Value.TryGetValue(version, out evidence) && evidence.BlockedReason != null)
				return "The quest root cannot be read column by column on tasks v"
					+ version.ToString(CultureInfo.InvariantCulture) + ": " + evidence.BlockedReason;
			return "The quest root was not measured on tasks v"
				+ version.ToString(CultureInfo.InvariantCulture)
				+ "; its columns are not published rather than guessed.";
		}

		internal static TaskRootVersionEvidence Parse(int version, IEnumerable<string[]> rows)
		{
			string blocked = null;
			var fields = new Dictionary<string, TaskRootFieldEvidence>(StringComparer.Ordinal);
			foreach (var cells in rows)
			{
				// Every row has exactly 8 cells: versions, norm, member, type, state, others,
				// conditional, detail.
				if (cells.Length != 8) throw new InvalidOperationException("Malformed row in " + Resource + ".");
				// The @blocked row carries its reason in the detail cell. If several appear for
				// one version, the last one wins.
				if (cells[1] == "@blocked") { blocked = cells[7]; continue; }
				// Splitting an empty string would give one empty entry, so an empty cell becomes
				// an empty list instead.
				var others = cells[5].Length == 0
					? new string[0] : cells[5].Split('|');
				// A repeated norm replaces the earlier row for that version.
				fields[cells[1]] =
					new TaskRootFieldEvidence(
						cells[1], cells[2],
						cells[3], State(cells[4]),
						cells[6] == "1",
						cells[7], others);
			}
			return new TaskRootVersionEvidence(version, blocked, fields);
		}

		/// <summary>
		/// The state name must match exactly, and the file's "WritableNarrow" maps to Narrow. An
		/// unknown name fails the whole load.
		/// </summary>
		private static TaskFieldState State(string name)
		{
			switch (name)
			{
				case "Writable": return TaskFieldState.Writable;
				case "WritableNarrow": return TaskFieldState.Narrow;
				case "Alias": return TaskFieldState.Alias;
				case "Unsafe": return TaskFieldState.Unsafe;
				case "Derived": return TaskFieldState.Derived;
				case "Count": return TaskFieldState.Count;
				case "Absent": return TaskFieldState.Absent;
				case "Blocked": return TaskFieldState.Blocked;
				case "Mixed": return TaskFieldState.Mixed;
				default: throw new InvalidOperationException("Unknown root evidence state: " + name);
			}
		}

		private static Dictionary<int, TaskRootVersionEvidence> Load()
		{
			// One row may list several versions separated by '|', and the same cells are then
			// shared by each version. The sorted map makes Parse run in ascending version order.
			var byVersion = new SortedDictionary<int, List<string[]>>();
			foreach (var cells in TaskFieldResources.Rows(Resource, 8))
				foreach (var v in cells[0].Split('|'))
				{
					// A non-numeric version throws here and fails the load.
					var version = int.Parse(v, CultureInfo.InvariantCulture);
					List<string[]> rows;
					if (!byVersion.TryGetValue(version, out rows)) byVersion[version] = rows = new List<string[]>();
					rows.Add(cells);
				}
			var result = new Dictionary<int, TaskRootVersionEvidence>();
			foreach (var pair in byVersion) result[pair.Key] = Parse(pair.Key, pair.Value);
			return result;
		}
	}

	/// <summary>One classified root member of a recovered table.</summary>
	public sealed class TaskRootClassification
	{
		internal TaskRootClassification(string owner, string member, TaskRootMemberClass rootClass,
			string countMember, string elementType, string group, string package, string reason)
		{
			Owner = owner; Member = member; Class = rootClass;
			CountMember = countMember; ElementType = elementType;
			Group = group; Package = package; Reason = reason;
		}
		public string Owner { get; }
		public string Member { get; }
		public TaskRootMemberClass Class { get; }
		public string CountMember { get; }
		public string ElementType { get; }
		public string Group { get; }
		public string Package { get; }
		public string Reason { get; }
	}
}
