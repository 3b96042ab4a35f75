/*
 * Shows a fam or tag reward as an icon, a name and an "x" count. A null value hides the view.
 */
using Items.ValueCountSettings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information
{
	/// <summary>
	/// Fam・Tag報酬を表示する。
	/// </summary>
	public class InfoTradeRewardCountsView : MonoBehaviour
	{
		[SerializeField]
		private Image _icon;

		[SerializeField]
		private TMP_Text _nameTMP;

		[SerializeField]
		private TMP_Text _countTMP;

		public void Set(ValueCount valueCount)
		{
			// The view is shown only when there is a value to display.
			gameObject.SetActive(valueCount != null);
			if (valueCount == null)
			{
				return;
			}

			if (_icon)
			{
				_icon.sprite = valueCount.GetSprite();
				_icon.preserveAspect = true;
			}
			if (_nameTMP)
			{
				_nameTMP.text = valueCount.Key?.GetName() ?? string.Empty;
			}
			if (_countTMP)
			{
				// Example: a count of 5 is shown as "x" followed by the formatted 5.
				_countTMP.text = "x" + NumberFormatter.Format(valueCount.Count);
			}
		}

		public void Clear()
		{
			gameObject.SetActive(false);
		}
	}
}
