/*
 * Shared UI palette: Color constants, rich-text color tag strings, setters that recolor an Image
 * for selectable, selected or invalid states, and background colors per rarity.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility.ZALRALIAApp
{
    public static class ZALRALIAColors
	{
		public static readonly Color HEADER_COLOR = new Color32(209, 176, 133, 255);
		public static readonly Color DESC_COLOR = new Color32(145, 122, 92, 255);
		public static readonly Color WHITE_COLOR = new Color32(245, 234, 220, 255);
		public static readonly Color BLACK_COLOR = new Color32(36, 29, 22, 255);
		public static readonly Color RED_COLOR = new Color32(245, 148, 136, 255);
		public static readonly Color DEEP_RED_COLOR = new Color32(100, 30, 30, 255);

		//オレンジ（リンク文字）
		public static readonly Color ORANGE_COLOR = new Color(1f, 142f / 255f, 11f / 255f);

		//半透明白（非活性ボタン，UIの故障気味表示）
		public static readonly Color INVALID_COLOR = new Color(100f / 255f, 100f / 255f, 100f / 255f, 100f / 255f);

		public static void SetColor_Selectable(UnityEngine.UI.Image trgImage)
		{
			trgImage.color = new Color(1, 1, 1);
		}

		public static void SetColor_Select(UnityEngine.UI.Image trgImage)
		{
			// Same RGB as ORANGE_COLOR and OrangeTag #FF8E0B, so the selected state matches link
			// text.
			trgImage.color = new Color(255 / 255f, 142 / 255f, 11 / 255f);
		}
		public static void SetColor_Invalid(UnityEngine.UI.Image trgImage)
		{
			trgImage.color = INVALID_COLOR;
		}

		public const string OrangeTag = "<color=#FF8E0B>";
		public const string HeaderTag = "<color=#A48C71>";
		public const string DescTag = "<color=#917A5C>";
		public const string RedTag = "<color=#FF8064>";

        private static readonly Color COMMON_BG = new Color32(77, 56, 20, 255);
        private static readonly Color UNCOMMON_BG = new Color32(20, 56, 20, 255);
        private static readonly Color RARE_BG = new Color32(30, 20, 98, 255);
        private static readonly Color EPIC_BG = new Color32(81, 20, 98, 255);
        private static readonly Color LEGENDARY_BG = new Color32(157, 51, 20, 255);

        /// <summary>
        /// Indexed by rarity from common to legendary. The BG fields must stay declared above this
        /// array, because static initializers run in textual order and a field declared later would
        /// still hold its default when copied in.
        /// </summary>
        public static readonly Color[] RARITY_COLORS =
        {
            COMMON_BG,
            UNCOMMON_BG,
            RARE_BG,
            EPIC_BG,
            LEGENDARY_BG
        };
	}
}
