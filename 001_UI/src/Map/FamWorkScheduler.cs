/*
 * Keeps a pool of work tickables and calls TickWork on each once per frame from a single Update,
 * passing that frame's deltaTime. Membership lives in _registered, while _tickables is the ordered
 * list the loop walks. Registrations made during a tick wait in _pendingAdditions, and removals
 * during a tick leave null slots. Both are reconciled only after the loop ends, so the list never
 * shifts under the running index. A tickable that throws is logged, notified through
 * OnWorkTickException and dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// Fam 作業 Tick を1つの Update ループで回す所有プールです。
    /// </summary>
    public sealed class FamWorkScheduler : MonoBehaviour
    {
        private readonly List<IFamWorkTickable> _tickables = new();
        private readonly List<IFamWorkTickable> _pendingAdditions = new();
        /// <summary>
        /// Membership set that decides everything: HashSet.Add rejects duplicates, and every list
        /// entry is kept or skipped by checking this set.
        /// </summary>
        private readonly HashSet<IFamWorkTickable> _registered = new();
        private bool _isTicking;
        private bool _requiresCompaction;

        public bool Register(IFamWorkTickable tickable)
        {
            // Null and repeated registrations return false and change nothing.
            if (tickable == null || !_registered.Add(tickable))
            {
                return false;
            }

            if (_isTicking)
            {
                _pendingAdditions.Add(tickable);
            }
            else
            {
                _tickables.Add(tickable);
            }

            return true;
        }

        public void Unregister(IFamWorkTickable tickable)
        {
            if (tickable == null || !_registered.Remove(tickable))
            {
                return;
            }

            if (_isTicking)
            {
                // ForEach 中はリストを動かさず null で無効化し、Tick 後に compaction する。
                // pending に登録したまま外した対象も単独で同 frame に戻さないため pending から外す。
                for (var i = _tickables.Count - 1; i >= 0; i--)
                {
                    // The list is scanned with reference equality, and the slot is nulled rather
                    // than removed, so indexes the running loop has not reached stay valid.
                    if (ReferenceEquals(_tickables[i], tickable))
                    {
                        _tickables[i] = null;
                    }
                }

                _pendingAdditions.Remove(tickable);
                _requiresCompaction = true;
            }
            else
            {
                _tickables.Remove(tickable);
            }
        }

        private void Update()
        {
            _isTicking = true;

            var snapshotCount = _tickables.Count;
            var deltaTime = Time.deltaTime;
            for (var i = 0; i < snapshotCount; i++)
            {
                var tickable = _tickables[i];
                // Skips slots nulled by Unregister and entries whose membership was dropped
                // earlier in this frame.
                if (tickable == null || !_registered.Contains(tickable))
                {
                    continue;
                }

                try
                {
                    tickable.TickWork(deltaTime);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    // The cleanup hook has its own guard, so a second failure is also logged, the
                    // tickable is still dropped, and the remaining tickables still tick this
                    // frame.
                    try
                    {
                        tickable.OnWorkTickException();
                    }
                    catch (Exception cleanupException)
                    {
                        Debug.LogException(cleanupException);
                    }

                    _registered.Remove(tickable);
                    _requiresCompaction = true;
                }
            }

            _isTicking = false;

            // compaction と pending 反映は走行中排他のため、走行OFF直後の同フレームに行う。
            if (_requiresCompaction)
            {
                CompactTickables();
            }

            if (_pendingAdditions.Count > 0)
            {
                ApplyPendingAdditions();
            }
        }

        private void CompactTickables()
        {
            for (var i = _tickables.Count - 1; i >= 0; i--)
            {
                // HashSet.Contains(null) is false because null is never registered, so nulled
                // slots are removed together with dropped members.
                if (!_registered.Contains(_tickables[i]))
                {
                    _tickables.RemoveAt(i);
                }
            }

            _requiresCompaction = false;
        }

        private void ApplyPendingAdditions()
        {
            foreach (var tickable in _pendingAdditions)
            {
                // 走行中に登録後解除された対象は反映しない。
                if (tickable != null && _registered.Contains(tickable))
                {
                    _tickables.Add(tickable);
                }
            }

            _pendingAdditions.Clear();
        }

        private void OnDestroy()
        {
            // シーン終了時に参照を残さないため全項目を破棄する。
            _registered.Clear();
            _tickables.Clear();
            _pendingAdditions.Clear();
        }
    }
}
