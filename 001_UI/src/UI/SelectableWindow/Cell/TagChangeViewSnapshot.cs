/*
 * Immutable copy of a TagChangeView's price tag sprite, before and after texts and after color,
 * made by its CreateSnapshot and restored through ApplySnapshot.
 */
using UnityEngine;

namespace UI.SelectableWindow.Cell
{
	public class TagChangeViewSnapshot
	{
		public TagChangeViewSnapshot(Sprite priceTagSprite, string tagBeforeText, string tagAfterText,
			Color tagAfterColor)
		{
			PriceTagSprite = priceTagSprite;
			TagBeforeText = tagBeforeText;
			TagAfterText = tagAfterText;
			TagAfterColor = tagAfterColor;
		}

		public Sprite PriceTagSprite { get; }
		public string TagBeforeText { get; }
		public string TagAfterText { get; }
		public Color TagAfterColor { get; }
	}
}
