/*
 * Defines the fixed set of lease IDs and checks whether a string is one of them. LeaseBase rejects
 * any lease whose ID fails IsDefined.
 */
using System.Collections.Generic;

namespace Lease
{
    public static class LeaseIDs
    {
        public const string Worker = "Worker";
        public const string Conveyor = "Conveyor";
        public const string ConveyorSupply = "ConveyorSupply";
        public const string FreeLandSupply = "FreeLandSupply";
        public const string FreeLand = "FreeLand";
        public const string Roller = "Roller";
        public const string Stamp = "Stamp";

        /// <summary>
        /// Must stay above ALL and READ_ONLY_ALL, because static initializers run in text order and
        /// both of them read this array.
        /// </summary>
        private static readonly string[] ALL_VALUES =
        {
            Worker,
            Conveyor,
            ConveyorSupply,
            FreeLandSupply,
            FreeLand,
            Roller,
            Stamp
        };

        /// <summary>
        /// Ordinal comparison is case-sensitive, so "worker" is not defined.
        /// </summary>
        private static readonly HashSet<string> ALL = new HashSet<string>(ALL_VALUES, System.StringComparer.Ordinal);
        /// <summary>
        /// All exposes a read-only wrapper over the array, in declaration order.
        /// </summary>
        private static readonly IReadOnlyCollection<string> READ_ONLY_ALL = System.Array.AsReadOnly(ALL_VALUES);

        public static IReadOnlyCollection<string> All => READ_ONLY_ALL;

        public static bool IsDefined(string leaseID) => leaseID != null && ALL.Contains(leaseID);
    }
}
