/*
 * Tracks a portal mission in two steps: the portal is first marked found, and only a found portal
 * can be marked used. Reset clears both flags. IsWithinXZRange is a standalone position test for
 * callers.
 */
#nullable enable
using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// 転移ポータルミッションの内部進捗を表す。
    /// </summary>
    public sealed class TutorialPortalMissionProgress
    {
        public bool IsFound { get; private set; }

        public bool IsUsed { get; private set; }

        public void Reset()
        {
            IsFound = false;
            IsUsed = false;
        }

        /// <summary>
        /// 期間付きリースが有効で、プレイヤーが転移ポータルと同じ領域に到達したことを記録する。
        /// </summary>
        public void ObserveDiscovery(
            Vector2Int? playerLand,
            Vector2Int? portalLand,
            bool isFound,
            bool isLeaseValid)
        {
            // Discovery needs a valid lease, the found flag, and both land coordinates present and
            // equal. Once set, it stays set until Reset.
            if (isLeaseValid && isFound && playerLand.HasValue && portalLand.HasValue && playerLand == portalLand)
            {
                IsFound = true;
            }
        }

        /// <summary>
        /// 発見済みの転移ポータルで転移イベントが完了したことを記録する。
        /// </summary>
        public void CompleteUse()
        {
            if (IsFound)
            {
                IsUsed = true;
            }
        }

        /// <summary>
        /// Compares x and z separately against a strict bound and ignores y, so the area is a
        /// square. With range 5, offsets of (4.9, 5) fail because 5 is not below 5.
        /// </summary>
        public static bool IsWithinXZRange(Vector3 playerPosition, Vector3 targetPosition, float range)
        {
            return Mathf.Abs(playerPosition.x - targetPosition.x) < range
                && Mathf.Abs(playerPosition.z - targetPosition.z) < range;
        }
    }
}
