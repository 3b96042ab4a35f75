/*
 * Tracks per-tag counts for relic, buff and debuff tags alongside a reserved amount per tag; every
 * visible count is record minus reserved, clamped to the record limits. Grants, consumption and
 * two-phase reservations (TryReserve, then Commit or Rollback on the returned BuffTagReservation)
 * update these two dictionaries and raise OnCountChanged, which drives buff activation through
 * OnBuffCountChangeHandler, plus the Granted and Consumed streams. Notifications are queued while
 * an EconomyNotificationScope is deferring. After Dispose, reads return zero and mutations are
 * ignored or report failure.
 */
using R3;
using Items;
using Items.Tag;
using Items.ValueCountSettings;
using Utility.SaveData;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Buff.BuffManagerHelpers
{
	public class BuffTagsRecorder : IValueCountRecorder, IDisposable
	{
		public readonly struct BuffTagGranted
		{
			public string TagID { get; }
			public int Count { get; }

			public BuffTagGranted(string tagID, int count)
			{
				TagID = tagID;
				Count = count;
			}
		}

		public readonly struct BuffTagConsumed
		{
			public string TagID { get; }
			public int Count { get; }

			public BuffTagConsumed(string tagID, int count)
			{
				TagID = tagID;
				Count = count;
			}
		}

		/// <summary>
		/// Handle for one pending hold that settles at most once; a failed Commit leaves it
		/// pending, so Rollback can still release the hold.
		/// </summary>
		public sealed class BuffTagReservation
		{
			private readonly BuffTagsRecorder _owner;
			private readonly IReadOnlyList<TagCount> _costs;

			public bool IsPending { get; private set; } = true;

			internal BuffTagReservation(BuffTagsRecorder owner, IReadOnlyList<TagCount> costs)
			{
				_owner = owner;
				_costs = costs;
			}

			public bool Commit()
			{
				if (!IsPending)
				{
					return false;
				}

				if (!_owner.CommitReservation(_costs))
				{
					return false;
				}

				IsPending = false;
				return true;
			}

			public void Rollback()
			{
				if (!IsPending)
				{
					return;
				}

				_owner.RollbackReservation(_costs);
				IsPending = false;
			}
		}

		private readonly BuffDict _buffDict;
		private readonly OnBuffCountChangeHandler _handler;

		/// <summary>
		/// Only tags seeded in the constructor exist as keys, so the indexer on an unknown tag
		/// throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<string, int> _tagsRecord = new();
		/// <summary>
		/// Held by pending reservations, kept between zero and RECORD_MAX and subtracted from the
		/// record in every visible count.
		/// </summary>
		private readonly Dictionary<string, int> _reservedTags = new();
		private readonly Subject<BuffTagGranted> _grantedSubject = new();
		private readonly Subject<BuffTagConsumed> _consumedSubject = new();
		private bool _isDisposed;

		internal bool CanExchange(string tagID)
		{
			return !_isDisposed && tagID != null && _tagsRecord.ContainsKey(tagID);
		}

		public BuffTagsRecorder(BuffDict buffDict, UI.ViewWithCells.BuffView buffView)
		{
			_buffDict = buffDict;

			// Seeding zero for these four tag types defines the set of tags this recorder accepts.
			foreach (var tagType in TagDB.GetAll().Where(tagType => tagType.type is ItemTag.Type.Relic or ItemTag.Type.Buff or ItemTag.Type.Debuff or ItemTag.Type.DebuffRelic))
			{
				_tagsRecord[tagType.tagID] = 0;
				_reservedTags[tagType.tagID] = 0;
			}

			_handler = new OnBuffCountChangeHandler(buffDict, buffView);

			OnCountChanged += _handler.OnCountChange;
		}

		public Observable<BuffTagGranted> Granted => _grantedSubject;
		public Observable<BuffTagConsumed> Consumed => _consumedSubject;

		public event Action<string, int, int> OnCountChanged;

		private void RaiseOnCountChanged(string tagID, int newValue, int oldValue)
		{
			// Inside a deferring scope the call is queued with its captured values and re-entered
			// later through this same method.
			if (Items.EconomyNotificationScope.IsDeferring)
			{
				Items.EconomyNotificationScope.Enqueue(() =>
					RaiseOnCountChanged(tagID, newValue, oldValue));
				return;
			}

			OnCountChanged?.Invoke(tagID, newValue, oldValue);
		}

		private void RaiseGranted(string tagID, int grantCount)
		{
			// Only positive grants notify; a SetCount or AddRecord that lowers a count passes zero
			// here.
			if (grantCount <= 0)
			{
				return;
			}

			if (Items.EconomyNotificationScope.IsDeferring)
			{
				Items.EconomyNotificationScope.Enqueue(() =>
					RaiseGranted(tagID, grantCount));
				return;
			}

			// Checked after the deferral branch because a queued grant may run after Dispose.
			if (_isDisposed)
			{
				return;
			}

			EncyclopediaDiscoveryService.Buff(tagID, grantCount);
			_handler.OnGrant(tagID, grantCount);
			_grantedSubject.OnNext(new BuffTagGranted(tagID, grantCount));
		}

		public void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}

			_isDisposed = true;
			OnCountChanged -= _handler.OnCountChange;
			// Clearing the event also drops outside subscribers; reserved amounts are cleared
			// while records keep their values.
			OnCountChanged = null;
			_reservedTags.Clear();
			_grantedSubject.OnCompleted();
			_consumedSubject.OnCompleted();
			_grantedSubject.Dispose();
			_consumedSubject.Dispose();
		}

		private bool IsEnoughCount(TagCount tagCount)
		{
			string tagID = tagCount.TagID;
			int count = tagCount.Count;

			// Non-positive costs are always affordable, even for tags the recorder does not know.
			if (count <= 0)
			{
				return true;
			}

			return _tagsRecord.ContainsKey(tagID) && GetAvailableCount(tagID) >= count;
		}

		public int GetCount(string tagID)
		{
			return _isDisposed ? 0 : GetAvailableCount(tagID);
		}

		public void SetCount(string tagID, int count)
		{
			if (_isDisposed)
			{
				return;
			}

			int oldRecord = _tagsRecord[tagID];
			int oldAvailable = GetAvailableCount(tagID);
			// The grant reported below is only the rise in the record, so 3 to 7 grants 4 while 7
			// to 3 grants nothing.
			_tagsRecord[tagID] = Math.Clamp(
				count,
				Player.ZALRALIAParamLimits.RECORD_MIN,
				Player.ZALRALIAParamLimits.RECORD_MAX
			);

			RaiseOnCountChanged(tagID, GetAvailableCount(tagID), oldAvailable);
			RaiseGranted(
				tagID,
				Player.ZALRALIAParamLimits.ClampInt((long)_tagsRecord[tagID] - oldRecord, 0, Player.ZALRALIAParamLimits.RECORD_MAX)
			);
		}

		public bool AddRecord(ValueCount valueCount)
		{
			if (_isDisposed)
			{
				return false;
			}

			// Other ValueCount kinds return false without change.
			if (valueCount is not TagCount tagCount)
			{
				return false;
			}

			int oldRecord = _tagsRecord[tagCount.TagID];
			int oldAvailable = GetAvailableCount(tagCount.TagID);
			// Saturating add: a negative Count lowers the record only down to RECORD_MIN and
			// raises no Consumed event.
			_tagsRecord[tagCount.TagID] = Player.ZALRALIAParamLimits.AddAndClampInt(
				oldRecord,
				tagCount.Count,
				Player.ZALRALIAParamLimits.RECORD_MIN,
				Player.ZALRALIAParamLimits.RECORD_MAX
			);

			RaiseOnCountChanged(tagCount.TagID, GetAvailableCount(tagCount.TagID), oldAvailable);
			RaiseGranted(
				tagCount.TagID,
				Player.ZALRALIAParamLimits.ClampInt((long)_tagsRecord[tagCount.TagID] - oldRecord, 0, Player.ZALRALIAParamLimits.RECORD_MAX)
			);
			return true;
		}

		public bool TryConsume(ValueCount valueCount)
		{
			if (_isDisposed)
			{
				return false;
			}

			if (valueCount is not TagCount tagCount)
			{
				return false;
			}

			return TryConsumeInternal(tagCount);
		}

		private bool TryConsumeInternal(TagCount tagCount)
		{
			if (tagCount.Count <= 0)
			{
				return true;
			}

			// Checked against the available count, so held units cannot be consumed directly;
			// record 5 with 3 reserved allows consuming at most 2.
			if (!IsEnoughCount(tagCount))
			{
				return false;
			}

			string tagID = tagCount.TagID;
			int count = tagCount.Count;

			int oldAvailable = GetAvailableCount(tagID);

			_tagsRecord[tagID] = Player.ZALRALIAParamLimits.ClampInt((long)_tagsRecord[tagID] - count, Player.ZALRALIAParamLimits.RECORD_MIN, Player.ZALRALIAParamLimits.RECORD_MAX);

			RaiseOnCountChanged(tagID, GetAvailableCount(tagID), oldAvailable);
			RaiseConsumed(tagID, count);
			return true;
		}

		public bool TryReserve(TagCount cost, out BuffTagReservation reservation)
		{
			return TryReserve(new[] { cost }, out reservation);
		}

		public bool TryReserve(IReadOnlyList<TagCount> costs, out BuffTagReservation reservation)
		{
			reservation = null;
			if (_isDisposed || costs == null)
			{
				return false;
			}

			// Costs are validated and merged per tag first, so any rejection leaves nothing
			// reserved.
			if (!TryNormalizeReservationCosts(costs, out IReadOnlyList<TagCount> normalizedCosts))
			{
				return false;
			}

			// Every cost is checked before any is held, making the reservation all-or-nothing.
			foreach (TagCount tagCount in normalizedCosts)
			{
				if (!IsEnoughCount(tagCount))
				{
					return false;
				}
			}

			foreach (TagCount tagCount in normalizedCosts)
			{
				int oldAvailable = GetAvailableCount(tagCount.TagID);
				// Reserving lowers only the visible count; the record stays, and Consumed waits
				// until Commit.
				_reservedTags[tagCount.TagID] = Player.ZALRALIAParamLimits.AddAndClampInt(
					_reservedTags[tagCount.TagID],
					tagCount.Count,
					0,
					Player.ZALRALIAParamLimits.RECORD_MAX
				);
				RaiseOnCountChanged(tagCount.TagID, GetAvailableCount(tagCount.TagID), oldAvailable);
			}

			reservation = new BuffTagReservation(this, normalizedCosts);
			return true;
		}

		private bool CommitReservation(IReadOnlyList<TagCount> costs)
		{
			if (_isDisposed)
			{
				return false;
			}

			foreach (TagCount tagCount in costs)
			{
				// Every tag is verified before any is changed, so a commit never applies
				// partially.
				if (!_reservedTags.TryGetValue(tagCount.TagID, out int reserved) || reserved < tagCount.Count)
				{
					return false;
				}
			}

			foreach (TagCount tagCount in costs)
			{
				int oldAvailable = GetAvailableCount(tagCount.TagID);
				// Reserved and record fall by the same amount, so the visible count changes only
				// through clamping; Consumed fires for each tag regardless.
				_reservedTags[tagCount.TagID] -= tagCount.Count;
				_tagsRecord[tagCount.TagID] = Player.ZALRALIAParamLimits.ClampInt(
					(long)_tagsRecord[tagCount.TagID] - tagCount.Count,
					Player.ZALRALIAParamLimits.RECORD_MIN,
					Player.ZALRALIAParamLimits.RECORD_MAX
				);

				int newAvailable = GetAvailableCount(tagCount.TagID);
				if (newAvailable != oldAvailable)
				{
					RaiseOnCountChanged(tagCount.TagID, newAvailable, oldAvailable);
				}

				RaiseConsumed(tagCount.TagID, tagCount.Count);
			}

			return true;
		}

		private void RollbackReservation(IReadOnlyList<TagCount> costs)
		{
			if (_isDisposed)
			{
				return;
			}

			foreach (TagCount tagCount in costs)
			{
				// Tags with no reserved entry are skipped, and amounts floor at zero instead of
				// failing.
				if (!_reservedTags.TryGetValue(tagCount.TagID, out int reserved))
				{
					continue;
				}

				int oldAvailable = GetAvailableCount(tagCount.TagID);
				_reservedTags[tagCount.TagID] = Math.Max(0, reserved - tagCount.Count);
				RaiseOnCountChanged(tagCount.TagID, GetAvailableCount(tagCount.TagID), oldAvailable);
			}
		}

		private bool TryNormalizeReservationCosts(
			IReadOnlyList<TagCount> costs,
			out IReadOnlyList<TagCount> normalizedCosts
		)
		{
			List<TagCount> normalized = new List<TagCount>();
			Dictionary<string, int> indexByTag = new Dictionary<string, int>();
			foreach (TagCount tagCount in costs)
			{
				// A null entry, a non-positive count or an unseeded tag rejects the whole list.
				if (tagCount == null
					|| tagCount.Count <= 0
					|| !_tagsRecord.ContainsKey(tagCount.TagID))
				{
					normalizedCosts = Array.Empty<TagCount>();
					return false;
				}

				// 同一タグの消費は必要数を合算し、予約された総額が購入可能閾値を超えないようにする
				if (!indexByTag.TryGetValue(tagCount.TagID, out int index))
				{
					indexByTag.Add(tagCount.TagID, normalized.Count);
					normalized.Add(new TagCount(tagCount.TagID, tagCount.Count));
				}
				else
				{
					// For example [(A,2),(A,3)] becomes one (A,5), saturating at RECORD_MAX.
					normalized[index] = new TagCount(
						tagCount.TagID,
						Player.ZALRALIAParamLimits.ClampInt(
							(long)normalized[index].Count + tagCount.Count,
							0,
							Player.ZALRALIAParamLimits.RECORD_MAX
						)
					);
				}
			}

			normalizedCosts = normalized;
			// An empty cost list yields no reservation.
			return normalized.Count > 0;
		}

		private void RaiseConsumed(string tagID, int count)
		{
			// Unlike grants, consumption reaches only the Consumed stream, not the handler or
			// encyclopedia discovery.
			if (Items.EconomyNotificationScope.IsDeferring)
			{
				Items.EconomyNotificationScope.Enqueue(() =>
					RaiseConsumed(tagID, count));
				return;
			}

			if (!_isDisposed)
			{
				_consumedSubject.OnNext(new BuffTagConsumed(tagID, count));
			}
		}

		private int GetAvailableCount(string tagID)
		{
			int record = _tagsRecord[tagID];
			// Tags missing from the reserved map, which after Dispose is every tag, count as
			// nothing reserved.
			int reserved = _reservedTags.TryGetValue(tagID, out int reservedCount) ? reservedCount : 0;
			return Player.ZALRALIAParamLimits.ClampInt(
				(long)record - reserved,
				Player.ZALRALIAParamLimits.RECORD_MIN,
				Player.ZALRALIAParamLimits.RECORD_MAX
			);
		}

		public void AddInitialBuffs()
		{
			InitialBuffs initialBuffs = new InitialBuffs();

			foreach (KeyValuePair<string, int> pair in initialBuffs.GetDict())
			{
				TagCount tagCount = new TagCount(pair.Key, pair.Value);
				// Going through AddRecord makes starting buffs raise OnCountChanged and Granted
				// like any later grant.
				AddRecord(tagCount);
			}
		}
	}
}
