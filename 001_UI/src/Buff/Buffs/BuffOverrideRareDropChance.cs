/*
 * While active, forces a fixed rare drop chance onto every harvestable type resolved from one key.
 * The override is applied both to the shared config in HarvestableDB and to the parameters of
 * matching objects in the given map dictionary, and inactivation ends both. Instances come from
 * CreateInstance, which builds the buff and then sets the override value.
 */
using System.Collections.Generic;
using System.Linq;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Harvestable;
using Map.MapObjects.PureClass;
using ObservableCollections;
using UnityEngine;

namespace Buff.Buffs
{
    public class BuffOverrideRareDropChance : BuffLoseCountBase, IOverrideRareDropChance
    {
        public const float FixChance = 1; //確定レアドロップでいいと思う
        private readonly List<HarvestableType> _overrideTargets;
        private float _overrideValue;

        private void SetOverrideValue(float overrideValue)
        {
            _overrideValue = overrideValue;
        }

        private BuffOverrideRareDropChance(HarvestableType overrideTargetKey,
            ObservableDictionary<Vector2Int, HarvestableObject> harvestableDic, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            // HarvestableDB.GetTargets expands the key once into a list of harvestable types.
            _overrideTargets = HarvestableDB.GetTargets(overrideTargetKey);
            _harvestableDic = harvestableDic;
        }

        public static BuffOverrideRareDropChance CreateInstance(HarvestableType overrideTargetKey,
            ObservableDictionary<Vector2Int, HarvestableObject> harvestableDic, float overrideValue, string tagID, BuffTagsRecorder recorder)
        {
            var target = new BuffOverrideRareDropChance(overrideTargetKey, harvestableDic, tagID, recorder);
            target.SetOverrideValue(overrideValue);
            return target;
        }

        private ObservableDictionary<Vector2Int, HarvestableObject> _harvestableDic;

        /// <summary>
        /// Throws when HarvestableDB.Instance is null, so activation and inactivation fail at once
        /// if the database does not exist.
        /// </summary>
        private HarvestableDB GetDB()
        {
            var harvestableDB = HarvestableDB.Instance;
            if (harvestableDB == null) throw new System.NullReferenceException(nameof(harvestableDB));
            return harvestableDB;
        }

        public override void Activate()
        {
            // Because of this guard, StartOverrideRareDropChance runs only when the buff changes
            // from inactive to active.
            if (IsActive()) return;
            var harvestableDB = GetDB();
            foreach (var harvestableType in _overrideTargets)
            {
                harvestableDB.Configs[harvestableType].HarvestableParameters.StartOverrideRareDropChance(_overrideValue);
            }

            // Only objects in the dictionary at this moment are changed directly. The same
            // type-membership test is used when the override ends.
            foreach (var (_, harvestableObject) in _harvestableDic)
            {
                if (_overrideTargets.Contains(harvestableObject.GetHarvestableType()))
                {
                    harvestableObject.GetHarvestableManager().GetPropertyKeeper().GetParameters()
                        .StartOverrideRareDropChance(_overrideValue);
                }
            }

            base.Activate();
        }

        public override void Inactivate()
        {
            // Ends the override in the same two places, the config first and then the live objects
            // in the dictionary, before the buff is marked inactive.
            if (!IsActive()) return;
            var harvestableDB = GetDB();
            foreach (var harvestableType in _overrideTargets)
            {
                harvestableDB.Configs[harvestableType].HarvestableParameters.EndOverrideRareDropChance();
            }

            foreach (var (_, harvestableObject) in _harvestableDic)
            {
                if (_overrideTargets.Contains(harvestableObject.GetHarvestableType()))
                {
                    harvestableObject.GetHarvestableManager().GetPropertyKeeper().GetParameters()
                        .EndOverrideRareDropChance();
                }
            }

            base.Inactivate();
        }
    }
}
