/*
 * Creates quest portals for the requested patrons. Each one is an instance of a shared prefab with
 * its own presentation entry from a catalog, both loaded through Addressables. The prefab is
 * loaded first, then the catalog. Every definition is resolved in the catalog before anything is
 * instantiated. Then one inactive pivot and QuestPortalObject is created per enabled definition
 * whose patron was requested, keyed by portal ID. On any exception, including cancellation, the
 * created portals are marked released, their pivots destroyed, the loaded assets released, and the
 * exception rethrown. On success neither asset is released here.
 */
using System.Collections.Generic;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Map.FieldItem;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// A disabled definition is never instantiated, though its catalog entry is still required.
    /// </summary>
    public readonly struct PortalCreationDefinition
    {
        public PortalCreationDefinition(Rarity rarity, string portalID,
            Patron patron, bool isEnabled = true)
        {
            Rarity = rarity;
            PortalID = portalID;
            Patron = patron;
            IsEnabled = isEnabled;
        }

        public Rarity Rarity { get; }
        public string PortalID { get; }
        public Patron Patron { get; }
        public bool IsEnabled { get; }
    }

    public class PortalInstanceCreator
    {
        public const string CommonPortalPrefabAddress = "QuestPortal";
        public const string PresentationCatalogAddress =
            "PortalPresentationCatalog";

        /// <summary>
        /// 34 entries, of which PortalFairy and PortalAlraune are disabled. Table order is creation
        /// order. IDs must stay unique, because the result dictionary uses Add. Example: requesting
        /// only Gehenna creates 7 portals.
        /// </summary>
        private static readonly PortalCreationDefinition[]
            PORTAL_DEFINITIONS =
            new PortalCreationDefinition[]
            {
                new(Rarity.Common, "PortalConveyor",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalConveyor2",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalGoblin",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalFairy",
                    Patron.Gehenna, false),
                new(Rarity.Common, "PortalRaven",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalAlraune",
                    Patron.Gehenna, false),
                new(Rarity.Common, "PortalSlime",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalWitch",
                    Patron.Gehenna, true),
                new(Rarity.Common, "PortalSalamander",
                    Patron.Gehenna, true),
                new(Rarity.Uncommon, "PortalRelicTag2",
                    Patron.Lucifer, true),
                new(Rarity.Rare, "PortalWorkerSpeed",
                    Patron.Lucifer, true),
                new(Rarity.Common, "PortalAddConstruction",
                    Patron.Lucifer, true),
                new(Rarity.Common, "PortalSponsorResourceParam",
                    Patron.Lucifer, true),
                new(Rarity.Uncommon, "PortalPickaxeCash",
                    Patron.Lucifer, true),
                new(Rarity.Uncommon, "PortalOnPurchaseTag1",
                    Patron.Mammon, true),
                new(Rarity.Uncommon, "PortalOrderTag1",
                    Patron.Mammon, true),
                new(Rarity.Common, "PortalRepaymentTag4",
                    Patron.Mammon, true),
                new(Rarity.Common, "PortalGetTransporter",
                    Patron.Mammon, true),
                new(Rarity.Rare, "PortalGetCashByLandTime",
                    Patron.Mammon, true),
                new(Rarity.Uncommon, "PortalLemonadeParam",
                    Patron.Leviathan, true),
                new(Rarity.Uncommon, "PortalLyeParam",
                    Patron.Leviathan, true),
                new(Rarity.Rare, "PortalGetSmelter",
                    Patron.Leviathan, true),
                new(Rarity.Common, "PortalBioplantChemical",
                    Patron.Leviathan, true),
                new(Rarity.Common, "PortalPigmentChemical",
                    Patron.Leviathan, true),
                new(Rarity.Uncommon, "PortalMagicChunkCash",
                    Patron.Belphegor, true),
                new(Rarity.Uncommon, "PortalReduceSkillCost",
                    Patron.Belphegor, true),
                new(Rarity.Common, "PortalGetRandomFam",
                    Patron.Belphegor, true),
                new(Rarity.Common, "PortalRandomGemMagic",
                    Patron.Belphegor, true),
                new(Rarity.Rare, "PortalGetRandomRelicGem",
                    Patron.Belphegor, true),
                new(Rarity.Uncommon, "PortalGunpowderParam",
                    Patron.Satan, true),
                new(Rarity.Rare, "PortalSalamanderSpeed",
                    Patron.Satan, true),
                new(Rarity.Common, "PortalAddFuel",
                    Patron.Satan, true),
                new(Rarity.Common, "PortalGetCrafter",
                    Patron.Satan, true),
                new(Rarity.Uncommon, "PortalGoldCash",
                    Patron.Satan, true)
            };

        public static IReadOnlyList<PortalCreationDefinition> Definitions =>
            PORTAL_DEFINITIONS;

        public async UniTask<Dictionary<string, QuestPortalObject>> CreateInstance(
            List<Patron> patrons,
            DeliveryDepositorExecutors executors,
            ConveyorTransportManager conveyorTransportManager,
            System.Threading.CancellationToken ct)
        {
            // A null list throws before any asset is loaded.
            if (patrons == null)
                throw new System.ArgumentNullException(nameof(patrons));
            ct.ThrowIfCancellationRequested();

            // This load sits outside the try, so a failure here needs no cleanup. Every later
            // failure releases the prefab in the catch.
            var commonPrefab = await AddressablesLoader
                .LoadAssetAsync<GameObject>(CommonPortalPrefabAddress);

            PortalPresentationCatalog catalog = null;
            var createdPivots = new List<GameObject>();
            var createdPortals = new List<QuestPortalObject>();
            try
            {
                ct.ThrowIfCancellationRequested();

                catalog = await AddressablesLoader
                    .LoadAssetAsync<PortalPresentationCatalog>(
                        PresentationCatalogAddress);
                ct.ThrowIfCancellationRequested();
                // Null results are checked after cancellation, and both still reach the catch,
                // where the prefab is released.
                if (!commonPrefab)
                    throw new System.InvalidOperationException(
                        "Common Portal Prefab load returned null.");
                if (!catalog)
                    throw new System.InvalidOperationException(
                        "Portal presentation catalog load returned null.");
                catalog.Validate();

                // Resolve every required definition before instantiating any
                // GameObject so a catalog mismatch cannot leave extra Portals.
                foreach (var definition in PORTAL_DEFINITIONS)
                    catalog.GetRequired(definition.PortalID);

                var dictionary =
                    new Dictionary<string, QuestPortalObject>(
                        System.StringComparer.Ordinal);
                foreach (var definition in PORTAL_DEFINITIONS)
                {
                    // Cancellation is checked per definition. A mid-loop cancel undoes the portals
                    // already created, through the catch.
                    ct.ThrowIfCancellationRequested();
                    if (!definition.IsEnabled ||
                        !patrons.Contains(definition.Patron))
                        continue;

                    var pivot = Object.Instantiate(commonPrefab);
                    createdPivots.Add(pivot);
                    pivot.name = definition.PortalID;
                    // Pivots start inactive, and activating them is left to the caller.
                    pivot.SetActive(false);
                    var presentation = catalog.GetRequired(
                        definition.PortalID);
                    var portal = new QuestPortalObject(
                        new QuestPortalArgs(definition.Rarity,
                            definition.PortalID,
                            pivot,
                            definition.Patron,
                            () => GetLocalizedMapObjectData(definition.PortalID + "D"),
                            presentation),
                        executors, conveyorTransportManager);
                    createdPortals.Add(portal);
                    dictionary.Add(definition.PortalID, portal);
                    // Rarity is registered only for portals that are actually created.
                    UniqueObjectRarities.SetRarity(
                        definition.PortalID, definition.Rarity);
                }

                return dictionary;
            }
            catch
            {
                // Portals are marked released before their pivots are destroyed, which stops any
                // reveal tween and makes later lease checks fail. The catalog is released only if
                // it loaded non-null.
                foreach (var portal in createdPortals)
                    portal.OnPivotDestruction();
                foreach (var pivot in createdPivots)
                    if (pivot)
                        Object.Destroy(pivot);
                if (catalog)
                    AddressablesLoader.Release(
                        PresentationCatalogAddress);
                AddressablesLoader.Release(CommonPortalPrefabAddress);
                throw;
            }
        }

        /// <summary>
        /// Looks up localized map-object text by key.
        /// </summary>
        internal static string GetLocalizedMapObjectData(string key) =>
            Utility.Localization.LocalizedTextGetter.GetMapObjectData(key);
    }
}
