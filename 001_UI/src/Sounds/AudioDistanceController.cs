/*
 * Decides which registered sound emitters may play by ranking them on grid distance from the
 * player. Emitters join through Register and leave through Unregister. Every few frames Update
 * turns the player's world position into a grid address through PlayerPositionChecker and passes
 * it to Refresh, which sorts all targets and enables only the nearest ones. SetPlayer must be
 * called before any refresh can happen, and one instance is kept in Instance for emitters to find.
 */
using System;
using System.Collections.Generic;
using Map;
using UnityEngine;

namespace Sounds
{
    /// <summary>
    /// プレイヤーからの距離でAudioSource有効無効を制御する
    /// </summary>
    public class AudioDistanceController : MonoBehaviour
    {
        public static AudioDistanceController Instance
        {
            get;
            private set;
        }

        [SerializeField, Tooltip("同時に音声再生を許可する最大件数")]
        private int _maxPlayCount = 20;

        [SerializeField, Tooltip("何フレームごとに距離判定を更新するか（負荷軽減）")]
        private int _updateIntervalFrames = 5;

        private readonly List<IAudioDistanceTarget> _targets = new List<IAudioDistanceTarget>();
        private readonly List<SortEntry> _sortBuffer = new List<SortEntry>();
        private Transform _playerTransform;

        private void Awake()
        {
            // A second controller destroys its whole GameObject, leaving the first one as
            // Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only the current instance clears Instance, so destroying a duplicate does not unset
            // the live one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void SetPlayer(Transform playerTransform)
        {
            _playerTransform = playerTransform;
        }

        public void Register(IAudioDistanceTarget target)
        {
            // Duplicates are ignored, so a target is ranked once however often it registers.
            if (!_targets.Contains(target))
            {
                _targets.Add(target);
            }
        }

        public void Unregister(IAudioDistanceTarget target)
        {
            _targets.Remove(target);
        }

        private void Update()
        {
            // With the default interval of 5, ranking runs on frames 0, 5, 10 and so on, and other
            // frames keep the last enable states.
            if (Time.frameCount % _updateIntervalFrames != 0)
            {
                return;
            }

            if (_playerTransform == null)
            {
                return;
            }

            PlayerPositionChecker posChecker = PlayerPositionChecker.Instance;
            if (posChecker == null)
            {
                return;
            }

            // When no grid address is found for the position, nothing is re-ranked and the last
            // enable states stay.
            Vector2Int? playerAddrOpt = posChecker.GetGlobalAddressFromWorldPosition(_playerTransform.position);
            if (!playerAddrOpt.HasValue)
            {
                return;
            }

            Refresh(playerAddrOpt.Value);
        }

        public void Refresh(Vector2Int addr)
        {
            // The buffer is reused between refreshes, so it is cleared rather than reallocated.
            _sortBuffer.Clear();
            foreach (IAudioDistanceTarget target in _targets)
            {
                Vector2Int targetAddr = target.GridAddress;
                // Manhattan distance in grid cells: a player at (3, 4) and a target at (1, 7) give
                // 2 + 3 = 5.
                int dist = Mathf.Abs(addr.x - targetAddr.x) + Mathf.Abs(addr.y - targetAddr.y);
                _sortBuffer.Add(new SortEntry { Target = target, Dist = dist });
            }

            _sortBuffer.Sort(SortEntryComparer.Default);

            int count = _sortBuffer.Count;
            for (int i = 0; i < count; i++)
            {
                // Sorted positions below _maxPlayCount are enabled and the rest are disabled; with
                // a limit of 20, positions 0 to 19 play.
                _sortBuffer[i].Target.SetAudioEnabled(i < _maxPlayCount);
            }
        }

        private sealed class SortEntryComparer : IComparer<SortEntry>
        {
            public static readonly SortEntryComparer Default = new SortEntryComparer();
            private SortEntryComparer() { }

            public int Compare(SortEntry a, SortEntry b)
            {
                // Nearer targets come first; on equal distance the lower AudioPriority comes
                // first, then the lower AudioDirection.
                int distCompare = a.Dist.CompareTo(b.Dist);
                if (distCompare != 0)
                {
                    return distCompare;
                }

                int priorityCompare = a.Target.AudioPriority.CompareTo(b.Target.AudioPriority);
                if (priorityCompare != 0)
                {
                    return priorityCompare;
                }

                return a.Target.AudioDirection.CompareTo(b.Target.AudioDirection);
            }
        }

        private struct SortEntry
        {
            public IAudioDistanceTarget Target;
            public int Dist;
        }
    }
}
