/*
 * Creates one ItemInfo clone per distinct item ID under this object's transform. It tracks the IDs
 * and views in two lists so an ID is not shown twice. CloseInfoViews destroys all clones and
 * empties both lists, after which the same IDs can be added again.
 */
using System.Collections.Generic;
using Items.Tag;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Localization;

namespace UI.Information
{
	/// <summary>
	/// 所持アイテムのタグをビューを生成するクラス
	/// </summary>
	public class ItemOwnTagViewCreator : MonoBehaviour
	{
		//アイテムの情報表示やタグ表示
		[SerializeField, UIInputDisplayTemplate]
		private ItemInfo _itemInfo;
		
		/// <summary>
		/// Kept alongside _tagInfoList to detect duplicate IDs; both lists are cleared together.
		/// </summary>
		private readonly List<string> _itemIDList = new List<string>();
		private readonly List <ItemInfo> _tagInfoList = new List <ItemInfo>();

		private void Awake()
		{
			_itemInfo.gameObject.SetActive(false);
		}

		public void AddItemList(string itemID, InfoDisplayContext displayContext)
		{
			// Adding an ID that is already shown does nothing.
			if (_itemIDList.Contains(itemID))
			{
				// アイテムのリストをすでに持っていたときは処理を終了
				return;
			}

			if (itemID == "")
			{
				return;
			}

			_itemIDList.Add(itemID);

			ItemInfo tagInfo = CreateTagInfo(itemID, displayContext);
			_tagInfoList.Add(tagInfo);
		}

		/// <summary>
		/// タグの情報ビューを閉じる
		/// </summary>
		public void CloseInfoViews()
		{
			if (_tagInfoList == null)
			{
				return;
			}

			foreach (ItemInfo tagInfo in _tagInfoList)
			{
				if (tagInfo)
				{
					Destroy(tagInfo.gameObject);
				}
			}

			_tagInfoList.Clear();
			_itemIDList.Clear();
		}
		
		private ItemInfo CreateTagInfo(string itemID, InfoDisplayContext displayContext)
		{
			// Clones the hidden template under this transform and activates it, with
			// willReplaceLink always false.
			ItemInfo tagInfo = UIInputFactory.CreateDisplay(_itemInfo, this.transform, false);
			tagInfo.gameObject.SetActive(true);
			tagInfo.SetInfo(itemID, false, displayContext);
            return tagInfo;
		}
	}
}
