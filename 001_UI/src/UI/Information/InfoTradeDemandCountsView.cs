/*
 * Shows one counts-type trade demand: an icon, a description, current and goal counts, and a
 * satisfied toggle. SetProgress caches the last values and rewrites only the ones that changed.
 * Clear resets that cache so the next call writes everything again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information
{
	/// <summary>
	/// TradeCounts 依頼 1 件分の表示。
	/// </summary>
	public class InfoTradeDemandCountsView : MonoBehaviour
	{
		[SerializeField]
		private Image _icon;

		[SerializeField]
		private TMP_Text _currentCountTMP;

		[SerializeField]
		private TMP_Text _goalCountTMP;

		[SerializeField]
		private TMP_Text _descriptionTMP;

		[SerializeField]
		private Toggle _satisfiedToggle;

		/// <summary>
		/// The last values written to the UI. They are only meaningful while _hasProgress is true.
		/// </summary>
		private int _lastCurrentCount;
		private int _lastGoalCount;
		private bool _lastIsSatisfied;
		private bool _hasProgress;

		public void Set(Sprite icon, int currentCount, int goalCount, string description, bool isSatisfied)
		{
			gameObject.SetActive(true);

			if (_icon)
			{
				_icon.sprite = icon;
				_icon.preserveAspect = true;
			}

			if (_descriptionTMP)
			{
				_descriptionTMP.text = description ?? string.Empty;
			}

			SetProgress(currentCount, goalCount, isSatisfied);
		}

		public void SetProgress(int currentCount, int goalCount, bool isSatisfied)
		{
			// 表示だけなので、数値とToggleの状態が変わった時に反映する。
			// 完了判定は UI 側で再実装せず、ゲーム側の進行/納品/完了処理を正とする。
			if (!_hasProgress || _lastCurrentCount != currentCount)
			{
				if (_currentCountTMP)
				{
					// The current count uses truncated formatting, while the goal count below uses
					// plain formatting.
					_currentCountTMP.text = NumberFormatter.FormatTruncated(currentCount);
				}
			}
			if (!_hasProgress || _lastGoalCount != goalCount)
			{
				if (_goalCountTMP)
				{
					_goalCountTMP.text = NumberFormatter.Format(goalCount);
				}
			}
			if (!_hasProgress || _lastIsSatisfied != isSatisfied)
			{
				if (_satisfiedToggle)
				{
					_satisfiedToggle.isOn = isSatisfied;
				}
			}

			_lastCurrentCount = currentCount;
			_lastGoalCount = goalCount;
			_lastIsSatisfied = isSatisfied;
			// From here on only changed values are written, until Clear resets this flag.
			_hasProgress = true;
		}

		public void Clear()
		{
			_hasProgress = false;
			if (_satisfiedToggle)
			{
				_satisfiedToggle.isOn = false;
			}
			gameObject.SetActive(false);
		}
	}
}
