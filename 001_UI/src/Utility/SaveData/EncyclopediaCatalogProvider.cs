/*
 * Builds the full set of IDs the encyclopedia can list, one string array per category, from loaded
 * master data and item and tag databases. TryCreateActiveCatalog checks IsReady, then calls one
 * private builder per category. Each builder collects into an ordinal HashSet, so an ID reached
 * through several sources is kept once. The result goes through
 * EncyclopediaSaveDataV1.Canonicalize, which trims, deduplicates and sorts each array. Several
 * builders keep an entry only when BuildContentPolicy.IsPatronIncluded accepts its patron. Nothing
 * is cached: each call rebuilds the catalog from the masters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Pact;
using Pact.MasterData;
using Map.MapObjects.PureClass.UniqueObjects;
using Items;
using Items.Tag;
using Map.Biome;
using Map.GridManagerHelpers;
using GameRule.SpecialMission;

namespace Utility.SaveData
{
    /// <summary>
    /// 図鑑の全体集合を各マスタから構築する。read-only。
    /// </summary>
    public static class EncyclopediaCatalogProvider
    {
        /// <summary>
        /// 有効な図鑑全体集合を作る。マスタが読み込まれる前は作らずfalseを返す。
        /// Every category is gated by the build the same way, so an ID that only an excluded
        /// patron brings is left out.
        /// </summary>
        public static bool TryCreateActiveCatalog(out EncyclopediaSaveDataV1 catalog)
        {
            // The out parameter must be assigned on the false path too, so callers get null rather
            // than an unset value.
            catalog = null;
            // If any source is not loaded yet, no partial catalog is built; the caller gets false
            // and null.
            if (!IsReady()) return false;
            // HashSet enumeration order is unspecified, so Canonicalize is what gives each array a
            // stable ordinal order.
            catalog = EncyclopediaSaveDataV1.Canonicalize(new EncyclopediaSaveDataV1
            {
                pactIDs = CreatePactIDs().ToArray(),
                famCatalystItemIDs = CreateFamCatalystItemIDs().ToArray(),
                itemIDs = CreateItemIDs().ToArray(),
                buffTagIDs = CreateBuffTagIDs().ToArray(),
                biomeIDs = CreateBiomeIDs().ToArray(),
                uniqueObjectIDs = CreateUniqueObjectIDs().ToArray(),
                harvestableTypeIDs = CreateHarvestableTypeIDs().ToArray(),
                taxEffectIDs = global::Tax.TaxEffectRegistry.EffectIDs.ToArray(),
            });
            // The tax effect IDs above come straight from the registry with no patron check,
            // unlike the patron-gated builders.
            return true;
        }

        /// <summary>全カテゴリの元になるマスタとDBがすべて読み込み済みか。</summary>
        private static bool IsReady() =>
            PactMaster.IsInitialized
            && TradeObjectMaster.IsInitialized
            && TelephoneMaster.IsInitialized
            && GridCreationMaster.IsInitialized
            && SpecialMissionMaster.IsInitialized
            && Harvestable.HarvestableDB.Instance != null
            && ItemDB.GetAll().Count > 0
            && TagDB.GetAll().Count > 0;

        /// <summary>ビルドに含まれるパトロンの召喚触媒ID。</summary>
        private static HashSet<string> CreateFamCatalystItemIDs()
        {
            // Ordinal comparison makes IDs that differ only in letter case separate entries.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Keys are patrons and values are catalyst item IDs, so the patron check reads the key
            // and the value is stored.
            foreach (var pair in Patrons.SUMMON_CATALYST)
            {
                if (BuildContentPolicy.IsPatronIncluded(pair.Key))
                    ids.Add(pair.Value);
            }
            return ids;
        }

        /// <summary>アイテム図鑑が表示するResourceのID。</summary>
        private static HashSet<string> CreateItemIDs()
        {
            // Items are not patron-gated; only the item type decides.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in ItemDB.GetAll())
            {
                // The bool test on item drops null entries before the type is read; only Resource
                // items are listed.
                if (item && item.type == Item.Type.Resource)
                    ids.Add(item.itemID);
            }
            return ids;
        }

        /// <summary>バフ図鑑の対象となるタグID。</summary>
        private static HashSet<string> CreateBuffTagIDs()
        {
            // Tags are not patron-gated; IsEncyclopediaBuff keeps the Buff, Relic, Debuff and
            // DebuffRelic types and rejects null.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tag in TagDB.GetAll())
            {
                if (IsEncyclopediaBuff(tag))
                    ids.Add(tag.tagID);
            }
            return ids;
        }

        /// <summary>
        /// ビルドに含まれるパトロンのバイオーム。Discovery stores biomes by enum name, so the
        /// catalog does too.
        /// </summary>
        private static HashSet<string> CreateBiomeIDs()
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            // Here the key is the biome and the value is its patron, the reverse of the catalyst
            // map; the enum name is what gets stored.
            foreach (var pair in BiomeTypes.PATRON)
            {
                if (BuildContentPolicy.IsPatronIncluded(pair.Value))
                    ids.Add(pair.Key.ToString());
            }
            return ids;
        }

        /// <summary>ビルドに含まれる図鑑対象のPactIDを集める。</summary>
        private static HashSet<string> CreatePactIDs()
        {
            // Pacts come from three sources: the SkipChoosePact property, the pool contents, and
            // pact rewards of trade objects.
            var pacts = new HashSet<string>(StringComparer.Ordinal);
            var repository = PactMaster.GetRepository();
            if (repository.TryGetProperty("SkipChoosePact", out var skip)
                && BuildContentPolicy.IsPatronIncluded(skip.Patron))
                pacts.Add(skip.PactID);
            foreach (var pool in repository.PoolSettings)
            {
                foreach (var content in repository.GetPoolContents(pool.PoolID))
                {
                    // A pool entry whose PactID has no property is skipped, because its patron
                    // cannot be checked.
                    if (repository.TryGetProperty(content.PactID, out var property)
                        && BuildContentPolicy.IsPatronIncluded(property.Patron))
                        pacts.Add(content.PactID);
                }
            }
            // A trade adds a pact only when its patron is included and it has a pact reward; other
            // trades add nothing here.
            var tradeRepo = TradeObjectMaster.GetRepository();
            foreach (var tradeProperty in tradeRepo.Properties)
            {
                if (BuildContentPolicy.IsPatronIncluded(tradeProperty.Patron)
                    && tradeRepo.TryGetPactReward(
                        tradeProperty.TradeID, out var tradeReward))
                    pacts.Add(tradeReward.PactID);
            }
            return pacts;
        }

        /// <summary>ビルドに含まれる図鑑対象のユニークオブジェクトIDを集める。</summary>
        private static HashSet<string> CreateUniqueObjectIDs()
        {
            // DeliveryBox is listed without any patron check.
            var ids = new HashSet<string>(StringComparer.Ordinal) { "DeliveryBox" };
            foreach (var portal in PortalInstanceCreator.Definitions)
            {
                // A portal needs both IsEnabled and an included patron.
                if (portal.IsEnabled
                    && BuildContentPolicy.IsPatronIncluded(portal.Patron))
                    ids.Add(portal.PortalID);
            }
            foreach (var trade in TradeObjectMaster.GetRepository().Properties)
            {
                if (BuildContentPolicy.IsPatronIncluded(trade.Patron))
                    ids.Add(trade.TradeID);
            }
            foreach (var telephone in TelephoneMaster.GetRepository().Properties)
            {
                if (BuildContentPolicy.IsPatronIncluded(telephone.Patron))
                    ids.Add(telephone.ObjectID);
            }
            // hasSafe makes SafeOpened appear only when at least one included patron has a safe;
            // with none, both the safes and SafeOpened stay out.
            bool hasSafe = false;
            foreach (var safe in Patrons.SAFE)
            {
                if (!BuildContentPolicy.IsPatronIncluded(safe.Key)) continue;
                ids.Add(safe.Value);
                hasSafe = true;
            }
            if (hasSafe) ids.Add("SafeOpened");
            // オブジェクトとして生成されるものだけを対象にする。
            foreach (var fixedObject in GridCreationMaster.TutorialFixedObjects)
            {
                // Tutorial and special-mission fixed objects are not patron-gated; only their kind
                // decides.
                if (fixedObject.ObjectKind == TutorialObjectKind.UniqueObject)
                    ids.Add(fixedObject.ObjectID);
            }
            foreach (var fixedObject in SpecialMissionMaster.GetAllFixedObjects())
            {
                if (fixedObject.ObjectKind == SpecialMissionFixedObjectKind.UniqueObject)
                    ids.Add(fixedObject.ObjectID);
            }
            return ids;
        }

        /// <summary>実際に生成されうる採取物タイプID。固定配置参照を含む。</summary>
        private static HashSet<string> CreateHarvestableTypeIDs()
        {
            var types = new HashSet<string>(StringComparer.Ordinal);
            // Every configured type for which IsTypeSafe returns false is listed by its enum name.
            foreach (var type in Harvestable.HarvestableDB.Instance.Configs.Keys)
            {
                if (!Harvestable.HarvestableDB.IsTypeSafe(type))
                    types.Add(type.ToString());
            }
            foreach (var fixedObject in GridCreationMaster.TutorialFixedObjects)
            {
                // Types placed by tutorial or special-mission layouts are added as well, so a type
                // reached only through a fixed placement still appears.
                if (fixedObject.ObjectKind == TutorialObjectKind.Harvestable)
                    types.Add(fixedObject.HarvestableType.ToString());
            }
            foreach (var fixedObject in SpecialMissionMaster.GetAllFixedObjects())
            {
                if (fixedObject.ObjectKind == SpecialMissionFixedObjectKind.Harvestable)
                    types.Add(fixedObject.HarvestableType.ToString());
            }
            return types;
        }

        /// <summary>バフ図鑑の対象となるタグか。</summary>
        private static bool IsEncyclopediaBuff(ItemTag tag) => tag != null && tag.type is
            ItemTag.Type.Buff or ItemTag.Type.Relic or
            ItemTag.Type.Debuff or ItemTag.Type.DebuffRelic;
    }
}
