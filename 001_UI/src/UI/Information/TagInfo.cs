/*
 * Hover popup that shows a tag's name, description, icon and colored type badges, with each badge
 * taken from a _tagTypes object. SetInfo fills the texts from TagParamGetter and shows one badge
 * for typed tags. InformBuffCellHover and InformThis set two hover flags. The popup stays active
 * while either flag is set and deactivates four frames after both clear, and each new hide request
 * cancels the one still pending.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items.Tag;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information
{
	/// <summary>
	/// 태그 정보를 표시하는 UI 컴포넌트입니다.
	/// 하이라키 생성 후 SetInfo를 통해 TagParam 데이터 바인딩되며,<br/>
	/// 태그 타입에 따라 다른 배경 색상을 가진 텍스트를 표시합니다.
	/// </summary>
	public class TagInfo : HoverInfoBase
	{
		[SerializeField] private Image _icon;
		[SerializeField] private TMPro.TextMeshProUGUI _name;
		[SerializeField] private TMPro.TextMeshProUGUI _desc;
		[SerializeField] private List<GameObject> _tagTypes;

		/// <summary>
		/// Index-aligned with _tagTypes, so badge i uses entry i of both lists.
		/// </summary>
		private readonly List<Image> _imageBGtagTypes = new();
		private readonly List<TMPro.TextMeshProUGUI> _tmpTagTypes = new();

		bool _isInitialized;

		private bool _isOnBuffCell;
		private bool _isOnThis;

		private CancellationTokenSource _cts;

		void Initialize()
		{
			if(_isInitialized) return;
			
			foreach (GameObject t in _tagTypes)
			{
				// Inactive children are included because the badges are deactivated right after.
				_imageBGtagTypes.Add(t.GetComponentInChildren<Image>(true));
				_tmpTagTypes.Add(t.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
                t.gameObject.SetActive(false);
            }
			
			_isInitialized = true;
		}

        /// <summary>
        /// 태그 정보를 설정합니다.
        /// </summary>
        public void SetInfo(string tagID)
        {
	        Initialize();
	        
	        HideAllType();
	        
	        var name = TagParamGetter.GetName(tagID);
	        // Rich text tags are stripped from the name, and table links in the description are
	        // replaced before display.
	        name = RichTextTagAdder.RemoveRichTextTag(name);
	        var desc = TagParamGetter.GetDesc(tagID, TagDescriptionValueMode.Generic);
			desc = TableLinkReplacer.ReplaceAllLinks(desc);
			var icon = TagParamGetter.GetSprite(tagID);
			
	        _name.text = name;
	        _desc.text = desc;
	        _icon.sprite = icon;
	        
			var type = TagParamGetter.GetType(tagID);
			// None, Num and Undefined return here and leave every badge hidden.
			switch (type)
			{
				case ItemTag.Type.None: return;
				case ItemTag.Type.Num: return;
				case ItemTag.Type.Undefined: return;
			}
			SetTagType(TagParamGetter.GetTypeLocalized(type), TagParamGetter.GetTypeBasedColor(type));
        }
        
        private void SetTagType(List<string> texts, List<Color> colors)
        {
	        if (!_isInitialized)
	        {
		        Initialize();
	        }
	        
	        HideAllType();

	        // More texts than badge objects throws; colors must also have at least as many entries
	        // as texts.
	        if (texts.Count > _tagTypes.Count)
			{
				throw new ArgumentOutOfRangeException();
			}

	        for (int i = 0; i < texts.Count; i++)
	        {
		        _tagTypes[i].SetActive(true);
		        _tmpTagTypes[i].text = texts[i];
		        _imageBGtagTypes[i].color = colors[i];
	        }
        }

        private void SetTagType(string text, Color color)
        {
	        SetTagType(new List<string>(){text}, new List<Color>(){color});
        }
        
        /// <summary>
        /// 모든 태그를 숨깁니다.
        /// </summary>
        private void HideAllType()
        {
	        foreach (GameObject t in _tagTypes)
	        {
		        t.SetActive(false);
	        }
        }

        public void InformBuffCellHover(bool onBuffCell)
        {
	        _isOnBuffCell = onBuffCell;
	        
	        // While either flag is set, a pending hide is cancelled and the popup is shown.
	        if (_isOnBuffCell || _isOnThis)
	        {
		        CancelHide();
		        this.gameObject.SetActive(true);
	        }
	        else
	        {
		        StartHide();
	        }
        }

        public void InformThis(bool onThis)
        {
	        _isOnThis = onThis;
	        
	        if (_isOnBuffCell || _isOnThis)
	        {
		        CancelHide();
		        this.gameObject.SetActive(true);
	        }
	        else
	        {
		        StartHide();
	        }
        }

        private void StartHide()
        {
            // A hide that is already pending is cancelled first, so only one delayed hide exists
            // at a time.
            CancelHide();
            _cts = new CancellationTokenSource();
            SetActiveDelayed(false, _cts.Token).Forget();
        }

        private void CancelHide()
        {
            // Cancel stops a pending SetActiveDelayed, and Dispose releases the source before it
            // is dropped.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
        
        private async UniTask SetActiveDelayed(bool isOn, CancellationToken ct)
        {
            try
            {
                // If either flag is set again within these four frames, CancelHide cancels the
                // token and the popup is never hidden.
                await UniTask.DelayFrame(4, PlayerLoopTiming.Update, ct);
                gameObject.SetActive(isOn);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
