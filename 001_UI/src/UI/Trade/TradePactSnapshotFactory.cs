/*
 * Turns a pact into the snapshot a pact slot draws, combining its name, sprite, rarity-based
 * background colour, reusability, ID and the description presentation built by PactDisplayService.
 */
using UI.SelectableWindow.Cell;
using Pact;
using System;
using Utility.Localization;

namespace UI.Trade
{
    /// <summary>
    /// 執政核（PactBase）から pact スロット描画用のスナップショットを作る
    /// </summary>
    public static class TradePactSnapshotFactory
    {
        /// <summary>
        /// PactBase からスナップショットを作る
        /// </summary>
        public static PactCellSnapshot CreateSnapshot(PactBase pact)
        {
            if (pact == null)
            {
                // A null pact gives a null snapshot, so callers must handle that case.
                return null;
            }

            PactDescriptionPresentation presentation = Pact.PactDisplayService.CreateDescriptionPresentation(pact);
            BaseSystem.Rarity rarity = pact.GetRarity();

            // レアリティのローカライズ文言を作る
            string rarityText = string.Empty;
            // With Rarity.Skip the rarity line stays empty. Otherwise the localized "PactWith"
            // message has its <patronName> token replaced, then " : " and the message whose key is
            // the rarity's enum name are appended.
            if (rarity != BaseSystem.Rarity.Skip)
            {
                string withText = LocalizedTextGetter.GetMessageData("PactWith");
                string patronName = LocalizedTextGetter.GetPatronName(pact.GetPatron());
                rarityText = withText.Replace("<patronName>", patronName)
                    + " : "
                    + LocalizedTextGetter.GetMessageData(rarity.ToString());
            }

            return new PactCellSnapshot(
                pact.GetName(),
                pact.GetSprite(),
                presentation.DescriptionText,
                null,
                string.Empty,
                null,
                presentation.FlavourText,
                rarityText,
                PactCellSnapshot.GetBackgroundColor(rarity),
                pact.IsReusable(),
                System.Array.Empty<PactBonusCellSnapshot>(),
                pact.GetPactID(),
                presentation);
        }
    }
}
