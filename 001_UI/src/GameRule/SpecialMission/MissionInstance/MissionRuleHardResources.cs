/*
 * At game start, toughness is multiplied by 5 in two places. The first is each config in
 * HarvestableDB, and the second is each harvestable already in the map dictionary, reached through
 * its manager's property keeper. Each call multiplies again, so running ExecuteOnStart twice would
 * give 25 times the base value.
 */
using GameRule.Interface;
using Harvestable;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 堅い資源ミッションでは、資源岩の採掘に必要な作業力(Toughness)を全種類5倍にする。
    /// 開始時点で配置済みの全資源岩の必要作業力も5倍にする。
    /// </summary>
    public class MissionRuleHardResources : IMissionRule, IOnStartGame
    {
        public MissionType Type => MissionType.HardResources;

        private readonly MapObjectDictionary _mapObjectDictionary;

        public MissionRuleHardResources(MapObjectDictionary mapObjectDictionary)
        {
            _mapObjectDictionary = mapObjectDictionary;
        }

        public void ExecuteOnStart()
        {
            // Config parameters are scaled in place; for example, toughness 4 becomes 20.
            foreach (var (_, config) in HarvestableDB.Instance.Configs)
            {
                var parameters = config.HarvestableParameters;
                parameters.SetToughness(parameters.Toughness * 5);
            }

            // Placed objects are scaled through their own property keepers as well as through the
            // configs.
            foreach (var (_, harvestableObject) in _mapObjectDictionary.HarvestableDic)
            {
                var parameters = harvestableObject.GetHarvestableManager()
                    .GetPropertyKeeper().GetParameters();
                parameters.SetToughness(parameters.Toughness * 5);
            }
        }
    }
}
