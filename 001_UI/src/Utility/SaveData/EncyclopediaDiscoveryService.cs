/*
 * Single entry point through which game systems report what the player has seen, passed on as
 * ZalraliaSaveDataAccessor.TryDiscover calls for a category and an ID. Composite events such as
 * recipes, map objects, trades, pact snapshots, initial land and perks open a batch with a using
 * declaration, so all their discoveries fall inside one batch, and nested calls open inner
 * batches. Simple reporters (Item, Fam, Buff, Pact, Biome) do not check IsEncyclopediaReady; most
 * composite ones do. The only state is PACTS_BY_PERK, filled by InitializePresentationIndex from
 * the pact master and read by Perk. It must run after the pact master has loaded and before Perk,
 * or perks report no pacts.
 */
using System.Collections.Generic;
using Pact;
using Pact.MasterData;
using Items.Tag;
using Map.Biome;

namespace Utility.SaveData
{
    /// <summary>
    /// 各ゲームシステムから使われる図鑑発見APIの窓口。
    /// 呼び出し側は、ゲーム要素が確定したこの固定点だけを呼ぶ。
    /// </summary>
    internal static class EncyclopediaDiscoveryService
    {
        /// <summary>
        /// Static and shared by all callers; maps a required perk ID to the pact IDs of pool
        /// entries that need it.
        /// </summary>
        private static readonly Dictionary<string, List<string>> PACTS_BY_PERK =
            new(System.StringComparer.Ordinal);

        /// <summary>ロード済みマスタからPerkごとのPact一覧を逆引きする。</summary>
        internal static void InitializePresentationIndex()
        {
            // Clearing first lets a rerun rebuild the index instead of appending to old lists.
            PACTS_BY_PERK.Clear();
            var repo = PactMaster.GetRepository();
            foreach (var pool in repo.PoolSettings)
            {
                foreach (var content in repo.GetPoolContents(pool.PoolID))
                {
                    // Entries with no required perk are not indexed; they are reached through Pact
                    // calls elsewhere.
                    if (string.IsNullOrWhiteSpace(content.RequiredPerkID)) continue;
                    if (!PACTS_BY_PERK.TryGetValue(content.RequiredPerkID, out var pactIDs))
                    {
                        pactIDs = new List<string>();
                        PACTS_BY_PERK.Add(content.RequiredPerkID, pactIDs);
                    }
                    // Duplicates are kept, so a pact in two pools under the same perk is listed
                    // twice and reported twice.
                    pactIDs.Add(content.PactID);
                }
            }
        }

        /// <summary>
        /// Callers hold the returned batch in a using declaration, so it is disposed when the
        /// enclosing method returns.
        /// </summary>
        internal static ZalraliaSaveDataAccessor.DiscoveryBatch BeginBatch()
            => ZalraliaSaveDataAccessor.BeginDiscoveryBatch();

        /// <summary>
        /// A zero or negative count means nothing was gained, so nothing is reported.
        /// </summary>
        internal static void Item(string id, int count)
        {
            if (count <= 0) return;
            // The same ID is offered to both Item and Fam, because the Fam catalog is built from
            // catalyst item IDs.
            ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Item, id);
            ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Fam, id);
        }

        /// <summary>
        /// Fam and Buff also ignore counts of zero or below; Pact and Biome take no count.
        /// </summary>
        internal static void Fam(string id, int count) { if (count > 0) ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Fam, id); }
        internal static void Buff(string id, int count) { if (count > 0) ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Buff, id); }
        internal static void Pact(string id) => ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Pact, id);
        /// <summary>
        /// The enum name is used, matching the IDs CreateBiomeIDs puts in the catalog.
        /// </summary>
        internal static void Biome(BiomeType biome) => ZalraliaSaveDataAccessor.TryDiscover(EncyclopediaCategory.Biome, biome.ToString());

        /// <summary>
        /// Only item and tag counts are handled; any other ValueCount type is ignored.
        /// </summary>
        internal static void Value(Items.ValueCountSettings.ValueCount value)
        {
            switch (value)
            {
                case Items.ValueCountSettings.ItemCount item:
                    Item(item.ItemID, item.Count);
                    break;
                case Items.ValueCountSettings.TagCount buff:
                    Buff(buff.TagID, buff.Count);
                    break;
            }
        }

        internal static void Value(Items.ValueCountSettings.IItemKey key, int count)
        {
            switch (key)
            {
                case Items.ValueCountSettings.ItemID item:
                    Item(item.ID, count);
                    break;
                case Items.ValueCountSettings.TagID buff:
                    Buff(buff.ID, count);
                    break;
            }
        }

        /// <summary>
        /// The result is reported before the ingredients, so a recipe with null Ingredients still
        /// reports its result.
        /// </summary>
        internal static void Recipe(Items.Craft.Recipe recipe)
        {
            if (recipe == null) return;
            using var batch = BeginBatch();
            Value(recipe.Result);
            if (recipe.Ingredients == null) return;
            foreach (var ingredient in recipe.Ingredients) Value(ingredient);
        }

        /// <summary>
        /// The readiness check is needed here because this method can be reached without a batch or
        /// check in the caller, as from Demand.
        /// </summary>
        internal static void Recipe(string recipeID)
        {
            if (!ZalraliaSaveDataAccessor.IsEncyclopediaReady) return;
            if (!Items.Craft.RecipeDatabase.TryGetDefinition(recipeID, out var definition)) return;
            // A runtime recipe from RecipeManagers is preferred; the static definition is used
            // only when no manager exists or it has no runtime recipe for this crafter and ID.
            if (Items.RecipeManagers.instance != null
                && Items.RecipeManagers.instance.TryGetRuntimeRecipe(
                    definition.Crafter, recipeID, out var runtime))
            {
                Recipe(runtime);
                return;
            }
            DefinitionValue(definition.Result);
            foreach (var ingredient in definition.Ingredients) DefinitionValue(ingredient);
        }

        /// <summary>
        /// Value types other than Item and Tag are ignored.
        /// </summary>
        private static void DefinitionValue(Items.Craft.RecipeValueDefinition value)
        {
            if (value == null) return;
            if (value.Type == Items.Craft.RecipeValueType.Item) Item(value.Key, value.Count);
            else if (value.Type == Items.Craft.RecipeValueType.Tag) Buff(value.Key, value.Count);
        }

        /// <summary>
        /// Only pact descriptions whose payload is a recipe payload with a non-null recipe report
        /// anything; this method opens no batch of its own.
        /// </summary>
        internal static void Presentation(PactDescriptionPresentation presentation)
        {
            if (!(presentation?.Payload is PactRecipeDescriptionPayload recipePayload)
                || recipePayload.Recipe is not { } recipe)
                return;
            DisplayValue(recipe.Result);
            for (int i = 0; i < recipe.Ingredients.Count; i++) DisplayValue(recipe.Ingredients[i]);
        }

        private static void DisplayValue(RecipeDisplayValuePresentation value)
        {
            if (value == null) return;
            if (value.Type == Items.Craft.RecipeValueType.Item) Item(value.Key, value.Count);
            else if (value.Type == Items.Craft.RecipeValueType.Tag) Buff(value.Key, value.Count);
        }

        /// <summary>
        /// Reports the pact, its recipe description and each non-null bonus reward inside one
        /// batch.
        /// </summary>
        internal static void PactSnapshot(UI.SelectableWindow.Cell.PactCellSnapshot snapshot)
        {
            if (snapshot == null) return;
            using var batch = BeginBatch();
            Pact(snapshot.PactID);
            Presentation(snapshot.DescriptionPresentation);
            foreach (var bonus in snapshot.BonusRewards)
                if (bonus != null) Value(bonus.Key, bonus.Count);
        }

        /// <summary>要求内容に含まれる対象を発見する。</summary>
        internal static void Demand(Items.IDemands.IDemand demand)
        {
            // Demand types not listed below report nothing.
            switch (demand)
            {
                case Items.IDemands.TributeDemand tribute:
                    Value(tribute.DemandValueCount);
                    break;
                case Items.IDemands.StockCheckDemand stock:
                    Value(stock.TargetValueCount);
                    break;
                case Items.IDemands.RecipeRemoveDemand recipe:
                    // The demanded ID is treated as a recipe ID and looked up through
                    // Recipe(string).
                    Recipe(recipe.GetDemandedID());
                    break;
                case Items.IDemands.CraftTimesDemand craft:
                    // The code does not tell whether the crafted ID is an item or a tag, so it
                    // reports it under both Item and Buff with the goal count.
                    Item(craft.GetDemandedID(), craft.GetGoalCount());
                    Buff(craft.GetDemandedID(), craft.GetGoalCount());
                    break;
                // These three demand kinds report the demanded ID as an item with the goal count,
                // so a goal of zero reports nothing.
                case Items.IDemands.ItemCountDemand or
                     Items.IDemands.DeliveryCountDemand or
                     Items.IDemands.FamStockDemand:
                    Item(demand.GetDemandedID(), demand.GetGoalCount());
                    break;
            }
        }

        /// <summary>報酬に含まれる対象を発見する。</summary>
        internal static void Reward(Items.IRewards.IReward reward)
        {
            // Two separate checks rather than else-if, so a reward matching both types reports
            // both.
            if (reward is Items.IRewards.AddValueCountReward add) Value(add.RewardValueCount);
            if (reward is Items.IRewards.AddRandomValueCountReward random)
                foreach (var value in random.RewardValueCounts) Value(value);
        }

        /// <summary>
        /// The property pattern rejects both null objects and objects whose lease is not valid.
        /// </summary>
        internal static void MapObject(Map.MapObjects.PureClass.MapObject mapObject)
        {
            if (!ZalraliaSaveDataAccessor.IsEncyclopediaReady
                || mapObject is not { IsLeaseValid: true }) return;
            using var batch = BeginBatch();
            switch (mapObject)
            {
                case Map.MapObjects.PureClass.FamObject fam:
                    // The fam type is mapped to its catalyst item ID and reported under Fam only,
                    // with count 1; fam types absent from the map report nothing.
                    if (Fams.FamTypes.FAM_CATALYST.TryGetValue(
                            fam.GetFamType(), out var famID))
                        Fam(famID, 1);
                    break;
                case Map.MapObjects.PureClass.UniqueObjects.IUniqueObject unique:
                    ZalraliaSaveDataAccessor.TryDiscover(
                        EncyclopediaCategory.UniqueObject, unique.ID);
                    break;
                case Map.MapObjects.PureClass.HarvestableObject harvestable:
                    ZalraliaSaveDataAccessor.TryDiscover(
                        EncyclopediaCategory.Harvestable,
                        harvestable.GetHarvestableType().ToString());
                    break;
            }
            // After the category switch, harvestables also report their drop items; each step of
            // the lookup is null-guarded, so a missing manager or table skips the drop.
            if (mapObject is Map.MapObjects.PureClass.HarvestableObject harvestableObject)
            {
                var parameters = harvestableObject?.GetHarvestableManager()
                    ?.GetPropertyKeeper()?.GetParameters();
                var common = parameters?.CommonDropTable;
                var rare = parameters?.RareDropTable;
                if (common != null) Item(common.GetItemID, common.GetDropCount());
                if (rare != null) Item(rare.GetItemID, rare.GetDropCount());
            }
            // Only a portal with a non-null quest reports its demand and reward.
            if (mapObject is Map.MapObjects.PureClass.UniqueObjects.QuestPortalObject
                    { Quest: { } quest } portal)
            {
                Demand(quest.Demand);
                Reward(quest.Reward);
            }
            // Trade opens its own batch, nested inside the one opened above.
            if (mapObject is Map.MapObjects.PureClass.UniqueObjects.TradeObject trade)
                Trade(trade);
        }

        /// <summary>依頼・交換の初見結果を集約する。</summary>
        internal static void Trade(Map.MapObjects.PureClass.UniqueObjects.TradeObject trade)
        {
            // Demands are reported first, then the recipe, fam and tag rewards looked up by the
            // trade's ID.
            if (!ZalraliaSaveDataAccessor.IsEncyclopediaReady) return;
            using var batch = BeginBatch();
            var repository = Map.MapObjects.PureClass.UniqueObjects.TradeObjectMaster.GetRepository();
            foreach (var demand in trade.Demands) Demand(demand);
            if (repository.TryGetRecipeReward(
                    trade.ID, out var recipeReward))
                Recipe(recipeReward.RecipeID);
            if (repository.TryGetFamReward(
                    trade.ID, out var famReward))
                Item(famReward.RewardID, famReward.Count);
            if (repository.TryGetTagReward(
                    trade.ID, out var tagReward))
                Buff(tagReward.RewardID, tagReward.Count);
        }

        /// <summary>
        /// Reports every candidate biome of every initial land rule, not only the chosen one; no
        /// readiness check is made here.
        /// </summary>
        internal static void InitialBiomes()
        {
            using var batch = BeginBatch();
            foreach (var rule
                in Map.GridManagerHelpers.GridCreationMaster.InitialLandRules)
            {
                foreach (var candidate in
                    Map.GridManagerHelpers.GridCreationMaster.GetInitialLandCandidates(
                        rule.RuleID))
                    Biome(candidate.Biome);
            }
        }

        /// <summary>初期陸地選択後のInitialPointDataをまとめて発見する。</summary>
        internal static void InitialLandSummary(Map.Initializer.InitialPointData data)
        {
            if (!ZalraliaSaveDataAccessor.IsEncyclopediaReady || data == null) return;
            using var batch = BeginBatch();
            Biome(data.biomeType);
            foreach (var info in data.harvestableInfo)
            {
                // Harvestable types with a count of zero or less are skipped.
                if (info.Value <= 0) continue;
                ZalraliaSaveDataAccessor.TryDiscover(
                    EncyclopediaCategory.Harvestable, info.Key.ToString());
                var rareDrop = Harvestable.HarvestableDB.Instance
                    .Configs[info.Key].HarvestableParameters.RareDropTable;
                // Only the rare drop is reported here, along with each tag the item carries; the
                // common drop table is not read.
                if (rareDrop == null) continue;
                Item(rareDrop.GetItemID, rareDrop.GetDropCount());
                foreach (var (tagID, count) in
                    Items.ItemParamGetter.GetTags(rareDrop.GetItemID))
                    Buff(tagID, count);
            }
        }

        /// <summary>Perk適用結果と、正常表示された候補地タイプを発見する。差し替え表示時は候補地タイプを渡さない。</summary>
        internal static void Perk(
            Unlocks.Perks.PerkProperty perk,
            BiomeType? displayedCandidateBiome = null)
        {
            if (!ZalraliaSaveDataAccessor.IsEncyclopediaReady || perk == null) return;
            using var batch = BeginBatch();
            // Update-only perks skip effect evaluation and can only report the displayed biome
            // below.
            if (!perk.IsUpdateOnly)
            {
                // Each effect is applied to a new context created here, and the context's granted
                // items, buffs, tags, biomes and features are read back.
                var effect = new Unlocks.Perks.PerkEffectContext();
                foreach (var applier in perk.Effects) applier.Apply(effect);
                foreach (var initial in effect.InitialItems)
                    Item(initial.Key, initial.Value);
                foreach (var initial in effect.InitialBuffs)
                    Buff(initial.Key, initial.Value);
                foreach (var initial in effect.InitialTags)
                    Buff(initial.Key, initial.Value);
                foreach (var biome in effect.InitialBiomes) Biome(biome);
                // Feature names are matched as exact strings; each enables a fixed bonus reward
                // value.
                if (effect.EnabledFeatures.Contains("UnlockPactBonusWorker"))
                    Value(global::Pact.PactIgnoredBonus
                        .UnlockPactBonusWorker.RewardValue);
                if (effect.EnabledFeatures.Contains("UnlockPactBonusConveyor"))
                    Value(global::Pact.PactIgnoredBonus
                        .UnlockPactBonusConveyor.RewardValue);
                // Finds nothing if InitializePresentationIndex has not run since the pact master
                // loaded.
                if (PACTS_BY_PERK.TryGetValue(perk.PerkID, out var pactIDs))
                    foreach (var pactID in pactIDs) Pact(pactID);
            }
            // This runs for update-only perks too, since it sits outside the IsUpdateOnly block.
            if (displayedCandidateBiome is BiomeType displayed) Biome(displayed);
        }
    }
}
