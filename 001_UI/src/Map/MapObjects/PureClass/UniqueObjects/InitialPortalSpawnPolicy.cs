/*
 * Enforces that exactly two portals exist next to the start at the beginning of a run.
 * GetRemainingRandomSpawnCapacity reserves those two slots out of the total capacity.
 * SelectPlacementAddresses fills in whatever is missing, taking addresses in the caller's order.
 * Both methods throw rather than return a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class InitialPortalSpawnPolicy
    {
        public const int RequiredPortalCount = 2;

        /// <summary>
        /// Example: a capacity of 5 leaves 3 for random spawns. A capacity of 1 throws, because the
        /// two required portals would not fit.
        /// </summary>
        public static int GetRemainingRandomSpawnCapacity(
            int totalSpawnCapacity) =>
            totalSpawnCapacity >= RequiredPortalCount
                ? totalSpawnCapacity - RequiredPortalCount
                : throw new ArgumentOutOfRangeException(
                    nameof(totalSpawnCapacity),
                    totalSpawnCapacity,
                    "Total spawn capacity must accommodate all required initial Portals.");

        public static IReadOnlyList<Vector2Int> SelectPlacementAddresses(
            IReadOnlyList<Vector2Int> orderedAdjacentAddresses,
            IReadOnlyCollection<Vector2Int> existingPortalAddresses,
            Func<Vector2Int, bool> canPlace)
        {
            if (orderedAdjacentAddresses == null)
                throw new ArgumentNullException(
                    nameof(orderedAdjacentAddresses));
            if (existingPortalAddresses == null)
                throw new ArgumentNullException(
                    nameof(existingPortalAddresses));
            if (canPlace == null)
                throw new ArgumentNullException(nameof(canPlace));
            // More than two existing portals is treated as an invalid state rather than ignored.
            if (existingPortalAddresses.Count > RequiredPortalCount)
                throw new InvalidOperationException(
                    $"Initial adjacent Portal count exceeds the required count: {existingPortalAddresses.Count}");

            var additionalPortalCount =
                RequiredPortalCount - existingPortalAddresses.Count;
            // Keeps the caller's order and skips addresses that already hold a portal or fail
            // canPlace. Because the query is lazy, canPlace is only called until enough addresses
            // are found. Example: existing {b} and ordered [a,b,c] with a unplaceable returns [c].
            var addresses = orderedAdjacentAddresses
                .Where(address =>
                    !existingPortalAddresses.Contains(address) &&
                    canPlace(address))
                .Take(additionalPortalCount)
                .ToArray();

            // Finding too few addresses throws. With two existing portals, the result is an empty
            // array.
            return addresses.Length == additionalPortalCount
                ? addresses
                : throw new InvalidOperationException(
                    "Could not reserve the required initial Portal locations: " +
                    $"required={RequiredPortalCount}, existing={existingPortalAddresses.Count}, " +
                    $"available={addresses.Length}");
        }
    }
}
