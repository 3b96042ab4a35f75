/*
 * Ordered list of tag/count entries copied into an array at construction; a null sequence yields
 * an empty list, and First and Second return default entries with a null TagID and zero Count when
 * too few entries exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Buff.BuffManagerHelpers
{
	public sealed class BuffGemRank
	{
		public readonly struct Entry
		{
			public string TagID { get; }
			public int Count { get; }

			public Entry(string tagID, int count)
			{
				TagID = tagID;
				Count = count;
			}
		}

		public BuffGemRank(IEnumerable<Entry> entries)
		{
			Entry[] entryArray = entries?.ToArray();
			Entries = entryArray ?? Array.Empty<Entry>();
		}

		public IReadOnlyList<Entry> Entries { get; }

		public Entry First =>
			Entries.Count > 0
				? Entries[0]
				: default;

		public Entry Second =>
			Entries.Count > 1
				? Entries[1]
				: default;
	}
}
