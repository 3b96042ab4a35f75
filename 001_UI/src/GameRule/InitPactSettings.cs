/*
 * Holds the starting pact setup: an explicit list of pact names or a master pool, plus the pool ID
 * and the choice and take counts. The window should open only when one of those two sources is
 * present.
 */
using System.Collections.Generic;

namespace GameRule
{
    public class InitPactSettings
    {
        private readonly List<string> _initialPactNames;
        public List<string> GetPactNamesList() => _initialPactNames;
        public string PoolID { get; }
        public int ChoiceCount { get; }
        public int TakeCount { get; }
        public bool UseMasterPool { get; }
        public bool ShouldOpenPactWindow => UseMasterPool || _initialPactNames.Count > 0;

        public InitPactSettings(List<string> pact,  string poolID = "SpecialMission_Initial", int choiceCount = 1,
            int takeCount = 1, bool useMasterPool = false)
        {
            _initialPactNames = pact ?? new List<string>();
            PoolID = poolID;
            ChoiceCount = choiceCount;
            TakeCount = takeCount;
            UseMasterPool = useMasterPool;
        }

        /// <summary>
        /// The null list becomes empty, so ShouldOpenPactWindow is true only through UseMasterPool.
        /// </summary>
        public static InitPactSettings FromMasterPool(string poolID)
        {
            return new InitPactSettings(
                null,
                poolID,
                useMasterPool: true);
        }
    }
}
