/*
 * Builds the runtime IDemand for a trade demand definition. Recipe definitions become a
 * recipe-removal demand; count definitions branch on DemandType into tribute, delivery,
 * stock-check, fam-stock or craft demands. Delivery and craft demands get progress counters from
 * the ledger that start counting at the session start. Tribute and stock-check demands pair a
 * ValueCount with the recorder that holds it: items and fams use the player inventory database,
 * and tags are resolved against the game state and buff recorders. Unknown definition types,
 * demand types or target kinds throw.
 */
using System;
using Items;
using Items.IDemands;
using Items.Inventory;
using Items.Tag;
using Map.GridManagerHelpers;
using ValueCountSettings = Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public static class TradeDemandFactory
    {
        public static IDemand Create(
            TradeDemandDefinition definition,
            DemandProgressLedger progressLedger,
            MapObjectDictionary mapObjectDictionary)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            // mapObjectDictionary is not checked here; only fam-stock demands use it.
            if (progressLedger == null)
            {
                throw new ArgumentNullException(nameof(progressLedger));
            }

            return definition switch
            {
                TradeRecipeDemandDefinition recipe => new RecipeRemoveDemand(
                    recipe.CrafterKind,
                    recipe.RecipeID,
                    null),
                TradeCountsDemandDefinition counts => CreateCountsDemand(
                    counts,
                    progressLedger,
                    mapObjectDictionary),
                _ => throw new ArgumentOutOfRangeException(nameof(definition), definition.GetType(), null)
            };
        }

        private static IDemand CreateCountsDemand(
            TradeCountsDemandDefinition definition,
            DemandProgressLedger progressLedger,
            MapObjectDictionary mapObjectDictionary)
        {
            return definition.DemandType switch
            {
                TradeDemandType.ValueCount => CreateValueCountDemand(definition),
                TradeDemandType.Delivery => new DeliveryCountDemand(
                    new ValueCountSettings.ItemCount(definition.TargetID, definition.Count),
                    progressLedger.CreateDeliveryCounter(definition.TargetID, DemandProgressStartMode.SessionStart, null),
                    "DemandDeliveryCount"),
                TradeDemandType.Stock => CreateStockCheckDemand(definition),
                TradeDemandType.FamStock => CreateFamStockDemand(definition, mapObjectDictionary),
                TradeDemandType.Craft => new CraftTimesDemand(
                    definition.TargetID,
                    definition.Count,
                    progressLedger.CreateCraftCounter(definition.TargetID, DemandProgressStartMode.SessionStart, null),
                    "DemandCraftTimes"),
                _ => throw new ArgumentOutOfRangeException(nameof(definition.DemandType), definition.DemandType, null)
            };
        }

        private static IDemand CreateValueCountDemand(TradeCountsDemandDefinition definition)
        {
            // The value count is built before the recorder, so an unsupported target kind throws
            // here before any recorder lookup.
            var valueCount = CreateValueCount(definition.TargetKind, definition.TargetID, definition.Count);
            return new TributeDemand(ResolveRecorder(definition.TargetKind, definition.TargetID), valueCount, "DemandCountTribute");
        }

        private static IDemand CreateStockCheckDemand(TradeCountsDemandDefinition definition)
        {
            var valueCount = CreateValueCount(definition.TargetKind, definition.TargetID, definition.Count);
            return new StockCheckDemand(ResolveRecorder(definition.TargetKind, definition.TargetID), valueCount, "DemandStockCheck");
        }

        private static IDemand CreateFamStockDemand(TradeCountsDemandDefinition definition, MapObjectDictionary mapObjectDictionary)
        {
            // The inventory is passed as a lambda, so it is looked up each time the demand calls
            // it rather than once here.
            return new FamStockDemand(
                definition.TargetID,
                definition.Count,
                mapObjectDictionary,
                () => InventoryManager.playerInventory?.GetDB(),
                "DemandFamStock");
        }

        private static IValueCountRecorder ResolveRecorder(TradeDemandTargetKind targetKind, string targetID)
        {
            // May yield null when the inventory or a recorder does not exist yet; the demand
            // receives that null as is.
            return targetKind switch
            {
                TradeDemandTargetKind.Item or TradeDemandTargetKind.Fam => InventoryManager.playerInventory?.GetDB(),
                TradeDemandTargetKind.Tag => TagRecorderResolver.Resolve(
                    targetID,
                    GameState.GameStateManager.Instance?.GetTagsRecorder(),
                    Buff.BuffManager.PlayerBuffManager?.GetBuffTagsRecorder()),
                _ => null
            };
        }

        private static ValueCountSettings.ValueCount CreateValueCount(
            TradeDemandTargetKind targetKind,
            string targetID,
            int count)
        {
            return targetKind switch
            {
                TradeDemandTargetKind.Item or TradeDemandTargetKind.Fam => new ValueCountSettings.ItemCount(targetID, count),
                TradeDemandTargetKind.Tag => new ValueCountSettings.TagCount(targetID, count),
                _ => throw new InvalidOperationException($"TargetKind cannot be converted to ValueCount: {targetKind}")
            };
        }
    }
}
