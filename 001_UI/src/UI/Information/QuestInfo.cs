/*
 * Shows one quest's description, demanded-item info, sprite and current and goal counts. The
 * counts are polled every frame in Update while the object is active in the hierarchy.
 */
using Items.Quests;
using TMPro;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Information
{
	public class QuestInfo : MonoBehaviour
	{
		// 要求アイテムの情報のプレハブ
		[SerializeField]
		private InfoPrefabController _infoPrefab;

		// 現在値
		[SerializeField]
		private TextMeshProUGUI _tmpCurrentCount;

		// ゴール値
		[SerializeField]
		private TextMeshProUGUI _tmpGoalCount;

		// 要求アイテムの画像
		[SerializeField]
		private Image _imageDemanded;

		// 説明文
		[SerializeField]
		private TextMeshProUGUI _tmpDescription;
		
		// 設定されているQuest
		private Quest _quest;

		public void SetQuest(Quest quest)
		{
			_quest = quest;
			_infoPrefab.gameObject.SetActive(false);
			// A null quest stops here and leaves the earlier texts in place; the null _quest then
			// stops all count updates.
			if (quest == null) return;
			string demandedID = quest.GetDemandedID();

			if (_tmpDescription)
			{
				_tmpDescription.text = quest.GetDescription();
			}
			_infoPrefab.SetInfo(demandedID, InfoDisplayContext.Runtime);
			_imageDemanded.sprite = quest.GetSprite();

			UpdateCounts();
		}

		/// <summary>
		/// カウントの更新
		/// </summary>
		private void UpdateCounts()
		{
			// Skipped while there is no quest or the object is inactive in the hierarchy.
			if (_quest == null || !gameObject || !gameObject.activeInHierarchy) return;
			var current = _quest.GetCurrentCount();
			var goal = _quest.GetGoalCount();
			_tmpCurrentCount.text = current.ToString();
			_tmpGoalCount.text = goal.ToString();
		}

		private void Update()
		{
			UpdateCounts();
		}
	}
}
