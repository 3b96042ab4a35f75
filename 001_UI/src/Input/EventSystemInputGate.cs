/*
 * Decides whether each EventSystem and its UI input module are enabled by merging several
 * independent requests held in one static table keyed by instance ID. Register attaches a module
 * and returns a handle that switches input off and drops the entry. SetRequestedEnabled records
 * the caller's wish, and AcquireBlock hands out leases that count nested blocks.
 * RefreshInputSuppression re-evaluates every entry against the global capture flag. Every change
 * ends in Apply, which writes one combined result to both components, and generation numbers stop
 * leases or handles from a replaced entry from touching a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Input
{
    public static class EventSystemInputGate
    {
        /// <summary>
        /// Keyed by GetInstanceID, but each entry also keeps the EventSystem reference, so a key
        /// reused by a different object is caught by reference comparison rather than trusted by ID
        /// alone.
        /// </summary>
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();

        private sealed class Entry
        {
            public EventSystem Target;
            /// <summary>
            /// Non-null only while the EventSystem is registered through Register; entries created
            /// by AcquireBlock alone leave it null.
            /// </summary>
            public InputSystemUIInputModule Module;
            /// <summary>
            /// Copied into each lease, so a lease whose entry was removed and recreated cannot
            /// decrement the newer entry's count.
            /// </summary>
            public int Generation;
            /// <summary>
            /// Number of outstanding leases; any value above zero forces input off in Apply.
            /// </summary>
            public int BlockCount;
            public bool RequestedEnabled;
            /// <summary>
            /// Cleared by abandoning a lease or by disposing the registration handle; once false,
            /// Apply keeps input off for the rest of this entry's life.
            /// </summary>
            public bool RestoreAllowed = true;
        }

        /// <summary>
        /// The _isDisposed flag lets only the first Dispose or Abandon reach the gate, so one lease
        /// decrements BlockCount at most once.
        /// </summary>
        private sealed class BlockLease : IEventSystemInputBlock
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
                Release(_instanceId, _generation, _target, false);
            }

            public void Abandon()
            {
                Release(_instanceId, _generation, _target, true);
            }

            private void Release(
                int instanceId,
                int generation,
                EventSystem target,
                bool abandon)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                EventSystemInputGate.Release(instanceId, generation, target, abandon);
            }
        }

        /// <summary>
        /// Incremented before use, so the first entry gets generation 1.
        /// </summary>
        private static int _nextGeneration;

        /// <summary>
        /// Throws if either argument is null or if this target already has a module registered. An
        /// entry created earlier by AcquireBlock is reused with its block count and wish intact;
        /// otherwise a new entry starts with input requested on. Example: one block taken before
        /// registration leaves BlockCount at 1, so Apply disables the new module at once.
        /// </summary>
        public static IDisposable Register(
            EventSystem target,
            InputSystemUIInputModule module)
        {
            if (target == null || module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            int instanceId = target.GetInstanceID();
            if (TryGetMatchingEntry(instanceId, target, out Entry existing) &&
                existing.Module != null)
            {
                throw new InvalidOperationException(
                    "The scene UI input is already registered.");
            }

            // existing is null both when no entry exists and when the stored one belongs to
            // another object; the assignment below then overwrites that slot.
            Entry entry = existing ?? new Entry
            {
                Target = target,
                Generation = ++_nextGeneration,
                RequestedEnabled = true
            };
            entry.Module = module;
            Entries[instanceId] = entry;
            Apply(entry);

            return R3.Disposable.Create(() =>
            {
                // The handle acts only if this exact entry object is still stored, so disposing it
                // after the entry was replaced does nothing.
                if (!TryGetMatchingEntry(instanceId, target, out Entry current) ||
                    !ReferenceEquals(current, entry))
                {
                    return;
                }

                // Clearing RestoreAllowed first makes this last Apply switch input off and clear
                // the selection before the gate stops tracking the components.
                entry.RestoreAllowed = false;
                Apply(entry);
                Entries.Remove(instanceId);
            });
        }

        /// <summary>
        /// True only when the stored entry refers to this exact object and has a module; an entry
        /// created only by blocks reports false.
        /// </summary>
        public static bool IsRegistered(EventSystem target)
        {
            return target != null &&
                TryGetMatchingEntry(target.GetInstanceID(), target, out Entry entry) &&
                entry.Module != null;
        }

        /// <summary>
        /// Re-runs Apply on every entry so a change of
        /// KeyConfigInputCapturePolicy.IsInputSuppressed takes effect; destroyed targets are
        /// skipped inside Apply.
        /// </summary>
        internal static void RefreshInputSuppression()
        {
            foreach (Entry entry in Entries.Values.ToArray())
            {
                Apply(entry);
            }
        }

        /// <summary>
        /// With an entry, only the wish is stored and Apply merges it with blocks and suppression.
        /// Without one, an entry left by a destroyed object is purged and the EventSystem is
        /// switched directly, leaving any module untouched.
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
                target.enabled = isEnabled;
                return;
            }

            entry.RequestedEnabled = isEnabled;
            Apply(entry);
        }

        /// <summary>
        /// Creates an entry on demand, seeded from the EventSystem's current enabled flag so the
        /// state before the block is remembered as the wish. An entry whose target was destroyed is
        /// discarded; a live different object under the same ID is an error. Each call increments
        /// BlockCount and returns a lease bound to the current generation.
        /// </summary>
        public static IEventSystemInputBlock AcquireBlock(EventSystem target)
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
                    RequestedEnabled = target.enabled
                };
                Entries[instanceId] = entry;
            }

            entry.BlockCount++;
            Apply(entry);
            return new BlockLease(instanceId, entry.Generation, target);
        }

        /// <summary>
        /// Matching requires both the key and the same reference, so an entry left by a destroyed
        /// or different object is not treated as this target's.
        /// </summary>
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

        /// <summary>
        /// Unity's overloaded == reports destroyed objects as null, so only entries whose
        /// EventSystem was destroyed are removed here.
        /// </summary>
        private static void RemoveDestroyedEntry(int instanceId)
        {
            if (Entries.TryGetValue(instanceId, out Entry entry) &&
                entry.Target == null)
            {
                Entries.Remove(instanceId);
            }
        }

        /// <summary>
        /// Input is on only when restore is allowed, input is requested, no block is held and
        /// global suppression is off. Example: RequestedEnabled true with BlockCount 1 gives false,
        /// so module and EventSystem are disabled and any selected object is cleared.
        /// </summary>
        private static void Apply(Entry entry)
        {
            if (entry.Target == null)
            {
                return;
            }

            bool isEnabled = entry.RestoreAllowed &&
                entry.RequestedEnabled &&
                entry.BlockCount == 0 &&
                KeyConfigInputCapturePolicy.IsInputSuppressed == false;
            if (entry.Module != null)
            {
                entry.Module.enabled = isEnabled;
            }
            entry.Target.enabled = isEnabled;
            if (!isEnabled && entry.Target.currentSelectedGameObject != null)
            {
                entry.Target.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Releases whose key, object or generation no longer match are ignored. An abandon clears
        /// RestoreAllowed, so input stays off even after the count reaches zero. The count is
        /// clamped at zero. After the last block, an entry without a module is removed once Apply
        /// has run; a registered entry stays for Register's handle.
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

            Apply(entry);
            if (entry.Module == null)
            {
                Entries.Remove(instanceId);
            }
        }
    }
}
