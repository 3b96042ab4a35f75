/*
 * Holds a pact card's displayed values without keeping the pact or its pool, so a cell can be
 * redrawn later through ApplySnapshot. The constructor normalises its inputs: the description
 * presentation is taken as given or built from the description and flavour texts, then
 * deep-copied. The exposed description and flavour texts are read back from that copy. It also
 * provides the rarity background colour used by both live and snapshot cells.
 */
using UnityEngine;
using Items.ValueCountSettings;
using Pact;
using Pact.PactIgnoredBonus;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// 表示された契約カードの参照を保持しない複製情報。
    /// </summary>
    public class PactCellSnapshot
    {
        public PactCellSnapshot(
            string buffNameText,
            Sprite sprite,
            string descriptionText,
            Sprite priceTagSprite,
            string priceText,
            TagChangeViewSnapshot tagChangeViewSnapshot,
            string flavourText,
            string rarityText,
            Color backgroundColor,
            bool isReusable,
            PactBonusCellSnapshot[] bonusRewards,
            string pactID = null,
            Pact.PactDescriptionPresentation descriptionPresentation = null)
        {
            BuffNameText = buffNameText;
            Sprite = sprite;
            // When a presentation is supplied, the descriptionText and flavourText arguments are
            // not used; DescriptionText and FlavourText come from the stored copy.
            DescriptionPresentation = (descriptionPresentation ??
                    Pact.PactDescriptionPresentation.CreateText(
                        descriptionText,
                        flavourText))
                .DeepCopy();
            DescriptionText = DescriptionPresentation.DescriptionText;
            PriceTagSprite = priceTagSprite;
            PriceText = priceText;
            TagChangeViewSnapshot = tagChangeViewSnapshot;
            FlavourText = DescriptionPresentation.FlavourText;
            RarityText = rarityText;
            BackgroundColor = backgroundColor;
            IsReusable = isReusable;
            // A null bonus list becomes an empty array, so consumers can iterate it without a null
            // check.
            BonusRewards = bonusRewards ?? System.Array.Empty<PactBonusCellSnapshot>();
            PactID = pactID;
        }

        public string BuffNameText { get; }
        public Sprite Sprite { get; }
        public string DescriptionText { get; }
        public Sprite PriceTagSprite { get; }
        public string PriceText { get; }
        public TagChangeViewSnapshot TagChangeViewSnapshot { get; }
        public string FlavourText { get; }
        public string RarityText { get; }
        public Color BackgroundColor { get; }
        public bool IsReusable { get; }
        public PactBonusCellSnapshot[] BonusRewards { get; }
        public string PactID { get; }
        public Pact.PactDescriptionPresentation DescriptionPresentation { get; }

        public static Color GetBackgroundColor(BaseSystem.Rarity rarity)
        {
            // Skip gives a fully transparent colour, matching the empty rarity text set for Skip
            // pacts.
            if (rarity == BaseSystem.Rarity.Skip)
            {
                return Color.clear;
            }

            // Unlisted rarities fall back to the same colour as Common.
            string hex = rarity switch
            {
                BaseSystem.Rarity.Common => "#7D7D7D",
                BaseSystem.Rarity.Uncommon => "#1B7B00",
                BaseSystem.Rarity.Rare => "#0060DE",
                BaseSystem.Rarity.Epic => "#8900DD",
                BaseSystem.Rarity.Legendary => "#FFC300",
                _ => "#7D7D7D",
            };
            // If the hex string fails to parse, the result is white.
            return ColorUtility.TryParseHtmlString(hex, out Color color)
                ? color
                : Color.white;
        }
    }

    /// <summary>
    /// 追加報酬セルに必要な最小情報。
    /// </summary>
    public class PactBonusCellSnapshot
    {
        /// <summary>
        /// Holds only the bonus type, key and count needed to refill a reward cell.
        /// </summary>
        public PactBonusCellSnapshot(
            PactIgnoredBonusType type,
            IItemKey key,
            int count)
        {
            Type = type;
            Key = key;
            Count = count;
        }

        public PactIgnoredBonusType Type { get; }
        public IItemKey Key { get; }
        public int Count { get; }
    }
}
