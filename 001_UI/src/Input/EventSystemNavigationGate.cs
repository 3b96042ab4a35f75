/*
 * Uses the same lease scheme as the input gate but controls only EventSystem.sendNavigationEvents,
 * and entries exist only while at least one block is held. SetRequestedEnabled either updates an
 * entry's stored wish or, with no entry, writes the flag directly. AcquireBlock creates the entry
 * seeded from the current flag and counts leases. The last release removes the entry and writes
 * the remembered wish back unless a lease was abandoned, and generations keep a stale lease from
 * touching a newer entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Input
{
    public static class EventSystemNavigationGate
    {
        private static readonly Dictionary<int, Entry> Entries =
            new Dictionary<int, Entry>();

        private sealed class Entry
        {
            public EventSystem Target;
            public int Generation;
            public int BlockCount;
            public bool RequestedEnabled;
            /// <summary>
            /// Read only by Release once the count reaches zero; Apply here does not look at it.
            /// </summary>
            public bool RestoreAllowed = true;
        }

        /// <summary>
        /// _isDisposed lets only the first Dispose or Abandon reach the gate, so each lease
        /// releases once.
        /// </summary>
        private sealed class BlockLease : IEventSystemNavigationBlock
        {
            private readonly int _instanceId;
            private readonly int _generation;
            private readonly EventSystem _target;
            private bool _isDisposed;

            public BlockLease(
                int instanceId,
                int generation,
                EventSystem target)
            {
                _instanceId = instanceId;
                _generation = generation;
                _target = target;
            }

            public void Dispose()
            {
                Release(false);
            }

            public void Abandon()
            {
                Release(true);
            }

            private void Release(bool abandon)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                EventSystemNavigationGate.Release(
                    _instanceId,
                    _generation,
                    _target,
                    abandon);
            }
        }

        private static int _nextGeneration;

        /// <summary>
        /// While blocked, the wish is stored and Apply keeps navigation off; it takes effect when
        /// the last block is released. Example: with BlockCount 1, SetRequestedEnabled(false)
        /// leaves navigation off and the final release writes false.
        /// </summary>
        public static void SetRequestedEnabled(
            EventSystem target,
            bool isEnabled)
        {
            if (target == null)
            {
                return;
            }

            int instanceId = target.GetInstanceID();
            if (!TryGetMatchingEntry(instanceId, target, out Entry entry))
            {
                RemoveDestroyedEntry(instanceId);
                target.sendNavigationEvents = isEnabled;
                return;
            }

            entry.RequestedEnabled = isEnabled;
            Apply(entry);
        }

        /// <summary>
        /// Throws on null or when a live different object is stored under the same ID; an entry of
        /// a destroyed object is replaced. A new entry records the current sendNavigationEvents as
        /// the wish, then Apply turns navigation off because BlockCount is now at least 1.
        /// </summary>
        public static IEventSystemNavigationBlock AcquireBlock(EventSystem target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            int instanceId = target.GetInstanceID();
            if (!TryGetMatchingEntry(instanceId, target, out Entry entry))
            {
                if (Entries.TryGetValue(instanceId, out Entry staleEntry) &&
                    staleEntry.Target != null)
                {
                    throw new InvalidOperationException(
                        "A different live EventSystem is registered " +
                        "with the same instance ID.");
                }

                Entries.Remove(instanceId);
                entry = new Entry
                {
                    Target = target,
                    Generation = ++_nextGeneration,
                    RequestedEnabled = target.sendNavigationEvents
                };
                Entries[instanceId] = entry;
            }

            entry.BlockCount++;
            Apply(entry);
            return new BlockLease(instanceId, entry.Generation, target);
        }

        private static bool TryGetMatchingEntry(
            int instanceId,
            EventSystem target,
            out Entry entry)
        {
            if (Entries.TryGetValue(instanceId, out entry) &&
                ReferenceEquals(entry.Target, target))
            {
                return true;
            }

            entry = null;
            return false;
        }

        private static void RemoveDestroyedEntry(int instanceId)
        {
            if (Entries.TryGetValue(instanceId, out Entry entry) &&
                entry.Target == null)
            {
                Entries.Remove(instanceId);
            }
        }

        /// <summary>
        /// Navigation runs only when requested and unblocked; a destroyed target is left alone.
        /// </summary>
        private static void Apply(Entry entry)
        {
            if (entry.Target == null)
            {
                return;
            }

            entry.Target.sendNavigationEvents = entry.RequestedEnabled &&
                entry.BlockCount == 0;
        }

        /// <summary>
        /// Releases from a stale lease, with a different object or generation, are ignored. While
        /// the count stays above zero, Apply keeps navigation off. At zero the entry is removed
        /// first, then the remembered flag is written back only if no lease was abandoned and the
        /// target is alive; after an abandon navigation stays off, and later SetRequestedEnabled
        /// calls write the flag directly.
        /// </summary>
        private static void Release(
            int instanceId,
            int generation,
            EventSystem target,
            bool abandon)
        {
            if (!Entries.TryGetValue(instanceId, out Entry entry) ||
                !ReferenceEquals(entry.Target, target) ||
                entry.Generation != generation)
            {
                return;
            }

            if (abandon)
            {
                entry.RestoreAllowed = false;
            }

            entry.BlockCount = Math.Max(0, entry.BlockCount - 1);
            if (entry.BlockCount > 0)
            {
                Apply(entry);
                return;
            }

            Entries.Remove(instanceId);
            if (!entry.RestoreAllowed || target == null)
            {
                return;
            }

            target.sendNavigationEvents = entry.RequestedEnabled;
        }
    }
}
