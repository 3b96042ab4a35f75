/*
 * Produces display snapshots for a pact key. It prefers a live pact from the game's PactManager
 * and otherwise builds the snapshot from master data alone. Live snapshots carry the loaded sprite
 * and are marked for refresh; catalog snapshots carry only the sprite address and get their
 * description from PactCatalogDescriptionProvider. Both routes collect info references from the
 * finished presentation. The service also maps rarities to a label and a background colour.
 */
using BaseSystem;
using GameState;
using Pact.MasterData;
using Utility.Localization;
using Utility.StringFormatter;
using UnityEngine;

namespace Pact
{
    public sealed class PactDisplaySnapshot
    {
        public PactDisplaySnapshot(
            string pactID,
            string nameText,
            string descriptionText,
            string flavourText,
            Patron patron,
            Rarity rarity,
            bool isReusable,
            Sprite sprite,
            string spriteAddress,
            bool requiresRefresh,
            PactDescriptionPresentation descriptionPresentation = null,
            System.Collections.Generic.IReadOnlyList<PactInfoReference> infoReferences = null)
        {
            PactID = pactID;
            NameText = nameText;
            // The snapshot keeps its own deep copy of the presentation, or builds a text
            // presentation from the given strings when none is passed. DescriptionText and
            // FlavourText are read back from that copy, so they can differ from the
            // descriptionText and flavourText arguments.
            DescriptionPresentation = (
                descriptionPresentation
                ?? PactDescriptionPresentation.CreateText(descriptionText, flavourText))
                .DeepCopy();
            DescriptionText = DescriptionPresentation.DescriptionText;
            FlavourText = DescriptionPresentation.FlavourText;
            Patron = patron;
            Rarity = rarity;
            IsReusable = isReusable;
            Sprite = sprite;
            SpriteAddress = spriteAddress;
            RequiresRefresh = requiresRefresh;
            // Null references become an empty array.
            InfoReferences = infoReferences ?? System.Array.Empty<PactInfoReference>();
        }

        public string PactID { get; }
        public string NameText { get; }
        public string DescriptionText { get; }
        public string FlavourText { get; }
        public PactDescriptionPresentation DescriptionPresentation { get; }
        public Patron Patron { get; }
        public Rarity Rarity { get; }
        public bool IsReusable { get; }
        public Sprite Sprite { get; }
        public string SpriteAddress { get; }
        public bool RequiresRefresh { get; }
        public System.Collections.Generic.IReadOnlyList<PactInfoReference> InfoReferences { get; }
    }

    public static class PactDisplayService
    {
        public static bool TryCreateSnapshot(string pactKey, out PactDisplaySnapshot snapshot)
        {
            snapshot = null;

            if (string.IsNullOrWhiteSpace(pactKey) == true)
            {
                return false;
            }

            // A live pact takes precedence; the catalog path runs only when no live pact matches
            // the key.
            if (TryGetRuntimePact(pactKey, out PactBase pact) == true)
            {
                snapshot = CreateSnapshot(pact);
                return snapshot != null;
            }

            return TryCreateCatalogSnapshot(pactKey, out snapshot);
        }

        public static PactDisplaySnapshot CreateSnapshot(PactBase pact)
        {
            if (pact == null)
            {
                return null;
            }

            // Validation exceptions from PactBase.CreateDescriptionPresentation are not caught
            // here and reach the caller.
            PactDescriptionPresentation descriptionPresentation =
                CreateDescriptionPresentation(pact);
            // Without an initialized master, the collector receives a null repository.
            var repository = PactMaster.IsInitialized
                ? PactMaster.GetRepository()
                : null;
            return new PactDisplaySnapshot(
                pactID: pact.GetPactID(),
                nameText: pact.GetName(),
                descriptionText: descriptionPresentation.DescriptionText,
                flavourText: descriptionPresentation.FlavourText,
                patron: pact.GetPatron(),
                rarity: pact.GetRarity(),
                isReusable: pact.IsReusable(),
                sprite: pact.GetSprite(),
                spriteAddress: null,
                requiresRefresh: true,
                descriptionPresentation: descriptionPresentation,
                infoReferences: descriptionPresentation.CollectInfoReferences(repository));
        }

        public static PactDescriptionPresentation CreateDescriptionPresentation(
            PactBase pact)
        {
            return pact?.CreateDescriptionPresentation();
        }

        public static string GetRarityText(PactDisplaySnapshot snapshot)
        {
            // Skip rarity and a null snapshot give an empty label. Otherwise the label is the
            // localized PactWith text with <patronName> replaced, then " : ", then the localized
            // text keyed by the rarity's enum name; for example, the key "Rare" for Rarity.Rare.
            if (snapshot == null || snapshot.Rarity == Rarity.Skip)
            {
                return string.Empty;
            }

            string format = LocalizedTextGetter.GetMessageData("PactWith");
            string patronName = LocalizedTextGetter.GetPatronName(snapshot.Patron);
            return format.Replace("<patronName>", patronName) + " : "
                   + LocalizedTextGetter.GetMessageData(snapshot.Rarity.ToString());
        }

        public static Color GetBackgroundColor(Rarity rarity)
        {
            if (rarity == Rarity.Skip)
            {
                return Color.clear;
            }

            // Each rarity maps to a hex string, unknown values reuse the Common string, and a
            // string that fails to parse gives white.
            string hex = rarity switch
            {
                Rarity.Common => "#7D7D7D",
                Rarity.Uncommon => "#1B7B00",
                Rarity.Rare => "#0060DE",
                Rarity.Epic => "#8900DD",
                Rarity.Legendary => "#FFC300",
                _ => "#7D7D7D"
            };

            return ColorUtility.TryParseHtmlString(hex, out Color color)
                ? color
                : Color.white;
        }

        private static bool TryGetRuntimePact(string pactKey, out PactBase pact)
        {
            pact = null;

            GameStateManager gameStateManager = GameStateManager.Instance;
            // Without a game state manager there are no live pacts, so the caller falls back to
            // the catalog.
            if (!gameStateManager)
            {
                return false;
            }

            PactManager pactManager = gameStateManager.GetPactManager();
            return pactManager != null && pactManager.TryGetPact(pactKey, out pact);
        }

        public static bool TryCreateCatalogSnapshot(string pactKey, out PactDisplaySnapshot snapshot)
        {
            snapshot = null;

            if (PactMaster.IsInitialized == false)
            {
                return false;
            }

            PactMasterRepository repository = PactMaster.GetRepository();
            // The key is tried first as a pact ID and then as a name key, so either one finds a
            // catalog entry.
            if (repository.TryGetProperty(pactKey, out PactPropertyDefinition definition) == false
                && repository.TryGetPropertyByNameKey(pactKey, out definition) == false)
            {
                return false;
            }

            // Flavour is built here the same way as PactBase.GetFlavourText and replaces whatever
            // the provider produced, including the empty flavour of its "-" fallback.
            string flavourText = TableLinkReplacer.ReplaceAllLinks(
                LocalizedTextGetter.GetPactData(definition.FlavourKey),
                useLinkDecoration: true);
            PactDescriptionPresentation descriptionPresentation =
                PactCatalogDescriptionProvider.CreatePresentation(
                    definition.PactID,
                    repository)
                .WithFlavourText(flavourText);

            // The sprite is null and requiresRefresh is false; the UI receives the sprite address
            // instead.
            snapshot = new PactDisplaySnapshot(
                pactID: definition.PactID,
                nameText: PactNameFormatter.GetDisplayName(
                    definition.PactID,
                    definition.NameKey),
                descriptionText: descriptionPresentation.DescriptionText,
                flavourText: flavourText,
                patron: definition.Patron,
                rarity: definition.Rarity,
                isReusable: definition.Reusable,
                sprite: null,
                spriteAddress: definition.SpriteAddress,
                requiresRefresh: false,
                descriptionPresentation: descriptionPresentation,
                infoReferences: descriptionPresentation.CollectInfoReferences(
                    repository));
            return true;
        }
    }
}
