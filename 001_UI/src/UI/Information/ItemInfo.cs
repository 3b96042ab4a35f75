/*
 * Shows an item's sprite and name, then up to three of its tags, each as a cloned image and count.
 * Every call first destroys the clones from the previous call, so the view never keeps old tags.
 * The tag templates stay hidden and are only used as sources for the clones.
 */
using System.Collections.Generic;
using Items;
using Items.Tag;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information
{
	public class ItemInfo : HoverInfoBase
	{
		[SerializeField]
		private Image _itemImage;
		[SerializeField]
		private TextMeshProUGUI _itemName;

		// タグの画像とテキスト
		[SerializeField, UIInputDisplayTemplate]
		private Image _tagImage;
		[SerializeField, UIInputDisplayTemplate]
		private TextMeshProUGUI _tagCountTMP;
		
		// タグの情報ビューのリスト
		private readonly List<GameObject> _instances = new ();
		
		private void Awake()
		{
			// The templates stay hidden; only their clones are shown.
			_tagImage?.gameObject.SetActive(false);
			_tagCountTMP?.gameObject.SetActive(false);
		}

		public void SetInfo(
			string itemID, 
			bool willReplaceLink, 
			InfoDisplayContext displayContext) {
			// 生成済みのタグ情報を全部閉じる
			ClearTagViews();
			
			_itemImage.sprite = ItemParamGetter.GetSprite(itemID);
			
			string name = ItemParamGetter.GetName(itemID);
			// Rich text tags are stripped from the name before it is shown.
			name = RichTextTagAdder.RemoveRichTextTag(name);
			
			_itemName.text = name;

			var type = ItemParamGetter.GetType(itemID);
			// Summon catalysts show no tags. The earlier tags were already cleared above, so none
			// remain.
			if (type == Item.Type.SummonCatalyst) return;
			
			// The catalog context shows initial tag values; every other context shows runtime
			// values.
			ItemTagValueMode mode = displayContext == InfoDisplayContext.Catalog ? ItemTagValueMode.Initial : ItemTagValueMode.Runtime;
			
			List<(string, int)> tags = ItemParamGetter.GetTags(itemID, mode);
			for (int i = 0; i < 3; ++i)
			{
				(string, int) tagData = tags[i];
				string tagID = tagData.Item1;
				// Entries with the ID "None", or with no sprite, get no view.
				if (tagID == "None") continue;
				
				var tagImageSprite = TagParamGetter.GetSprite(tagID);
				if (tagImageSprite)
				{
					// Clones are created next to the templates, under the same parent.
					Image tagImage = UIInputFactory.CreateDisplay(
						_tagImage,
						_tagImage.transform.parent,
						false);
					tagImage.gameObject.SetActive(true);
					tagImage.sprite = tagImageSprite;
					
					_instances.Add(tagImage.gameObject);

					TextMeshProUGUI countTMP = UIInputFactory.CreateDisplay(
						_tagCountTMP,
						_tagCountTMP.transform.parent,
						false);
					countTMP.gameObject.SetActive(true);
					var tagCount = tagData.Item2;
					countTMP.text = NumberFormatter.Format(tagCount);
					_instances.Add(countTMP.gameObject);
				}
			}

		}
		
		private void ClearTagViews()
		{
			foreach (GameObject instance in _instances)
			{
				if (!instance) continue;

				// The object is deactivated first because Destroy only removes it at the end of
				// the frame. DestroyImmediate is used in edit mode, where Destroy is not allowed.
				instance.SetActive(false);
				if (Application.isPlaying)
				{
					Destroy(instance);
				}
				else
				{
					DestroyImmediate(instance);
				}
			}

			_instances.Clear();
		}
	}
}
