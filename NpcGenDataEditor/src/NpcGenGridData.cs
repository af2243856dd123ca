/*
 * Builds row views over a document's NPC and resource lists for a grid. Rows are computed only
 * when indexed or enumerated, so counts and contents follow the document's current lists. Each row
 * holds its 1-based position, the member ids joined by commas, and their labels joined the same
 * way. Labels come from the supplied lookup and are cached in one dictionary per list, so each id
 * is looked up at most once for the life of this object. The cancellation token is checked at
 * construction, for each row, and for each member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NpcGenDataEditor;

/// <summary>Creates grid projections without writing to the grid controls.</summary>
internal sealed class NpcGenGridData
{
	public IReadOnlyList<object[]> Npcs { get; }
	public IReadOnlyList<object[]> Resources { get; }

	public NpcGenGridData(NpcGen document,
		Func<int, string> mobName,
		Func<int, string> mineName,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var mobs = new Dictionary<int, string>();
		var mines = new Dictionary<int, string>();
		Npcs = new Rows(() => document.NpcMobList.Count,
			index => Row(index, document.NpcMobList[index].MobDops.Select(member => member.Id), mobs, mobName, cancellationToken));
		Resources = new Rows(() => document.ResourcesList.Count,
			index => Row(index, document.ResourcesList[index].ResExtra.Select(member => member.Id), mines, mineName, cancellationToken));
	}

	private static object[] Row(int index,
		IEnumerable<int> members,
		Dictionary<int, string> names,
		Func<int, string> lookup,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		int[] identifiers = members.ToArray();
		string[] labels = new string[identifiers.Length];
		for (int memberIndex = 0; memberIndex < identifiers.Length; memberIndex++)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// A repeated id reuses the cached label; for example, ids 5,5 call the lookup once.
			if (!names.TryGetValue(identifiers[memberIndex], out string? label))
			{
				label = lookup(identifiers[memberIndex]);
				names.Add(identifiers[memberIndex], label);
			}
			labels[memberIndex] = label;
		}
		// For example, index 0 with member ids 3 and 7 yields {1, "3,7", "<label of 3>,<label of
		// 7>"}.
		return new object[] { index + 1, string.Join(",", identifiers), string.Join(",", labels) };
	}

	private sealed class Rows : IReadOnlyList<object[]>
	{
		private readonly Func<int> count;
		private readonly Func<int, object[]> row;

		public Rows(Func<int> count, Func<int, object[]> row)
		{
			this.count = count;
			this.row = row;
		}

		public int Count => count();
		public object[] this[int index] => row(index);
		public IEnumerator<object[]> GetEnumerator()
		{
			// Count is read again on every step, so the list's current size bounds the loop.
			for (int index = 0; index < Count; index++)
				yield return row(index);
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
