/*
 * Shows a tag's count before and after paying a price, with the price tag icon. The static
 * UpdateCount overloads compute the remaining count, either from a recorder's current count or
 * from a given one, and color the after label white when it stays at or above zero and red
 * otherwise. CreateSnapshot and ApplySnapshot copy the shown state out and back in.
 */
using Items;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.SelectableWindow.Cell
{
	public class TagChangeView : MonoBehaviour
	{
		[SerializeField] private Image _priceTagImage;
		[SerializeField] private TextMeshProUGUI _tagBeforeTMP;
		[SerializeField] private TextMeshProUGUI _tagAfterTMP;
		public void SetPriceTagSprite(Sprite priceTagImage) => _priceTagImage.sprite = priceTagImage;
		public void SetTagBeforeTMP(string text) => _tagBeforeTMP.text = text;
		public void SetTagAfterTMP(string text) => _tagAfterTMP.text = text;

		public string GetTagBeforeText()
		{
			return _tagBeforeTMP ? _tagBeforeTMP.text : string.Empty;
		}

		public string GetTagAfterText()
		{
			return _tagAfterTMP ? _tagAfterTMP.text : string.Empty;
		}

		public Color GetTagAfterColor()
		{
			return _tagAfterTMP ? _tagAfterTMP.color : Color.white;
		}

		public Sprite GetPriceTagSprite()
		{
			return _priceTagImage ? _priceTagImage.sprite : null;
		}

		public void ApplySnapshot(TagChangeViewSnapshot snapshot)
		{
			// A null snapshot leaves the view as it is.
			if (snapshot == null)
				return;

			SetPriceTagSprite(snapshot.PriceTagSprite);
			SetTagBeforeTMP(snapshot.TagBeforeText);
			SetTagAfterTMP(snapshot.TagAfterText);
			if (_tagAfterTMP)
				_tagAfterTMP.color = snapshot.TagAfterColor;
		}

		public TagChangeViewSnapshot CreateSnapshot()
		{
			// Captures the sprite, both texts and the after color; the before label's color is not
			// part of a snapshot.
			return new TagChangeViewSnapshot(GetPriceTagSprite(), GetTagBeforeText(),
				GetTagAfterText(), GetTagAfterColor());
		}
		
		public void SetTextColor(bool isEnough)
		{
			if (isEnough)
				_tagAfterTMP.color = Color.white;
			else
				_tagAfterTMP.color = Color.red;
		}

		public static void UpdateCount(ResourceTagsRecorder resourceTagsRecorder, TagChangeView tagChangeView,
			TagCount tagCount)
		{
			if (resourceTagsRecorder == null || tagCount == null || tagChangeView == null)
				return;

			var price = tagCount.Count;
			// The recorder's current count for the tag becomes the before value and the tag's
			// count becomes the price.
			var beforeCount = resourceTagsRecorder.GetCount(tagCount.TagID);
			UpdateCount(tagChangeView, tagCount, beforeCount, price);
		}

		public static void UpdateCount(TagChangeView tagChangeView, TagCount tagCount, int beforeCount)
		{
			if (tagCount == null || tagChangeView == null)
				return;
			UpdateCount(tagChangeView, tagCount, beforeCount, tagCount.Count);
        }

		private static void UpdateCount(TagChangeView tagChangeView, TagCount tagCount, int beforeCount, int price)
		{
			if (tagCount == null || tagChangeView == null)
				return;

			// Example: before 10 and price 3 give 7 in white; price 12 gives -2 in red.
			var afterCount = beforeCount - price;
			var beforeText = NumberFormatter.FormatTruncated(beforeCount);
			tagChangeView.SetTagBeforeTMP(beforeText);
			// With a zero price the after label repeats the before text exactly, formatted the
			// same way.
			tagChangeView.SetTagAfterTMP(price == 0 ? beforeText : NumberFormatter.Format(afterCount));
			tagChangeView.SetTextColor(afterCount >= 0);
		}
		
		public static void UpdateIcon(TagChangeView tagChangeView, TagCount tagCount)
		{
			if (tagCount == null || tagChangeView == null)
				return;

			tagChangeView.SetPriceTagSprite(TagParamGetter.GetSprite(tagCount.TagID));
		}
	}
}
