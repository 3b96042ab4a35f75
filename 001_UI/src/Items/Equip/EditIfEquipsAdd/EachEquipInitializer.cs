/*
 * Sets up the equip objects that the item factory hands out. InitializeEquipFactory creates one
 * wand equip and one resource equip and registers factory delegates that return those same
 * instances on every call. The summon-catalyst delegate calls the fetcher each time it runs and
 * passes it the captured tag map, so it sees whatever InitializeTagToCatalystMap has put there by
 * then. InitializeTagToCatalystMap builds one catalyst equip per registered fam type, loads all
 * their assets concurrently, and only then publishes them into the tag map.
 */
using System;
using System.Linq;
using Items.Equip.EditIfEquipsAdd.Equips;
using Items.Inventory;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Map;
using Map.FieldItem;
using UI.SelectableWindow.Managers;
using UnityEngine;

namespace Items.Equip.EditIfEquipsAdd
{
    public class EachEquipInitializer
    {
        private readonly IEquipFetcher _equipFetcher;
        private readonly Func<bool> _canUseWandSkill;
        public ResourceEquip ResourceEquip { get; private set; }
        public WandEquip wandEquip { get; private set; }

        public EachEquipInitializer(IEquipFetcher equipFetcher, Func<bool> canUseWandSkill)
        {
            _equipFetcher = equipFetcher;
            _canUseWandSkill = canUseWandSkill;
        }

        public void InitializeEquipFactory(EquipFactory equipFactory, Items.Equip.TagToCatalystMap tagToCatalystMap, ConveyorTransportManager conveyorTransportManager)
        {
            wandEquip = new WandEquip(_canUseWandSkill);
            ResourceEquip = new ResourceEquip();

            //EquipFactoryに入れておく
            equipFactory.dict[Items.Item.Type.Wand] = () => wandEquip;
            equipFactory.dict[Items.Item.Type.Resource] = () => ResourceEquip;

            // Unlike the wand and resource entries, this calls the fetcher again on each factory
            // call, with an empty string as its first argument.
            equipFactory.dict[Items.Item.Type.SummonCatalyst] =
                () => _equipFetcher.FetchSummonCatalyst(string.Empty, tagToCatalystMap);
        }

        public async UniTask InitializeTagToCatalystMap(
            GridManager gridManager,
            InventoryUIManager uiManager,
            InventoryManager playerInventory,
            TagToCatalystMap tagToCatalystMap)
        {
            //get FamType to CatalystEquip map from FamRegistry
            var catalystEquips = new System.Collections.Generic.Dictionary
                <FamType, SummonCatalystEquip>();
            // Each catalyst type is built by reflection, so it needs a public constructor taking
            // (InventoryManager, FamType, GridManager, InventoryUIManager) in that order, or
            // Activator.CreateInstance throws.
            foreach (var kvp in FamRegistry.FamTypeToCatalystMap)
            {
                FamType famType = kvp.Key;
                // None is not a summonable type and gets no equip.
                if (famType == FamType.None)
                {
                    continue;
                }

                Type catalystType = kvp.Value;

                // A fam type with no catalyst class is logged and skipped, so it gets no entry in
                // the tag map.
                if (catalystType == null)
                {
                    Debug.LogWarning($"CatalystEquip type not found for {famType}");
                    continue;
                }

                var catalyst = (SummonCatalystEquip)Activator.CreateInstance(
                    catalystType,
                    playerInventory,
                    famType,
                    gridManager,
                    uiManager
                );
                catalystEquips[famType] = catalyst;
            }

            // All CreateAsync loads run at once, and the map is filled only after every load has
            // finished, so callers never see a catalyst whose prefab or preview is still loading.
            await UniTask.WhenAll(catalystEquips.Values.Select(c => c.CreateAsync()));


            foreach (var kvp in catalystEquips)
            {
                // Assignment through the indexer overwrites, so if two fam types map to one tag,
                // the one enumerated later wins.
                tagToCatalystMap.dict[FamRegistry.GetTagForFamType(kvp.Key)] = kvp.Value;
            }
        }
    }
}
