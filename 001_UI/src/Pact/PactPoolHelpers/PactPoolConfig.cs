/*
 * Holds the settings of one pact pool. The constructor sets every value once, the properties are
 * get-only, and only IsMainPool is derived.
 */
using System.Collections.Generic;
using Pact.MasterData;

namespace Pact.PactPoolHelpers
{
    public class PactPoolConfig
    {
        /// <summary>
        /// IsMainPool compares PoolID with this value, and it is the constructor default, so a
        /// config built without a poolID counts as the main pool.
        /// </summary>
        public const string MainPoolID = "Main";
        public const string TutorialPoolID = "Tutorial";

        public string PoolID { get; }
        /// <summary>
        /// Stored by reference without copying, so later changes to the caller's list show through
        /// this property.
        /// </summary>
        public List<BaseSystem.Patron> Patrons { get; }
        /// <summary>
        /// Null unless an explicit list is passed.
        /// </summary>
        public IReadOnlyList<string> PactIDs { get; }
        public bool UsePatronFilter { get; }
        public bool UsePactIDOrder { get; }
        public bool IsMainPool => PoolID == MainPoolID;
        public Items.ValueCountSettings.TagCount Cost { get; }
        public int ChoiceCount { get; }
        public bool EnableRoll { get; }
        public bool IsRefillAfterPick { get; }
        public PactPoolExecuteType ExecuteType { get; }
        public int ExecuteArg { get; }
        /// <summary>
        /// Null unless passed, and CreateMasterProperty throws for any pact built through a config
        /// whose repository is null.
        /// </summary>
        public PactMasterRepository MasterRepository { get; }

        /// <summary>
        /// Defaults: three choices, refill after pick and rolling enabled, the main pool, Common
        /// execute type with argument 0, no ID list or repository, patron filter on, ID order off.
        /// </summary>
        public PactPoolConfig(
            List<BaseSystem.Patron> patrons,
            Items.ValueCountSettings.TagCount cost,
            int choiceCount = 3,
            bool isRefillAfterPick = true,
            bool enableRoll = true,
            string poolID = MainPoolID,
            PactPoolExecuteType executeType = PactPoolExecuteType.Common,
            int executeArg = 0,
            IReadOnlyList<string> pactIDs = null,
            PactMasterRepository masterRepository = null,
            bool usePatronFilter = true,
            bool usePactIDOrder = false
            )
        {
            PoolID = poolID;
            Patrons = patrons;
            PactIDs = pactIDs;
            UsePatronFilter = usePatronFilter;
            UsePactIDOrder = usePactIDOrder;
            Cost = cost;
            ChoiceCount = choiceCount;
            EnableRoll = enableRoll;
            IsRefillAfterPick = isRefillAfterPick;
            ExecuteType = executeType;
            ExecuteArg = executeArg;
            MasterRepository = masterRepository;
        }
    }
}
