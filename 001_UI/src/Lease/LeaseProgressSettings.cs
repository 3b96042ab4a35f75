namespace Lease
{
    /// <summary>
    /// Leases grant +1 per execution and count toward progress only once per run. Example: base 1
    /// with a single execution gives 1.
    /// </summary>
    public static class LeaseProgressSettings
    {
        /// <summary> リース達成進捗の既定基本増加量 </summary>
        public const int DefaultBaseProgressIncrease = 1;
        /// <summary> リースを進捗達成目的のために実行できる回数上限 </summary>
        public const int MaximumExecutionsPerRun = 1;
    }
}
