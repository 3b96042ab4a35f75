/*
 * Holds one tutorial page's visuals: header and body text fed through ActionTagTextBinding, and a
 * media slot with three states. The slot shows the sprite image, shows nothing, or shows a video
 * texture on a RawImage. TutorialPageMediaPresenter moves between these states, hiding the media
 * while a clip loads and returning to the image on stop or failure. Awake starts the page in the
 * image state.
 */
using BaseSystem;
using UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace Tutorial.InGameTutorial
{
    public sealed class TutorialPageView : MonoBehaviour
    {
        [SerializeField]
        TextMeshProUGUI _tmpHeader = default!;
        ActionTagTextBinding _headerBinding;
        [SerializeField]
        PageBodyScrollView _bodyScrollView = default!;
        ActionTagTextBinding _bodyBinding;

        [SerializeField]
        Image _image = default!;
        [SerializeField]
        RawImage _videoImage = default!;

        void Awake()
        {
            ShowImage();
        }

        /// <summary>
        /// 各表示箇所の文字を設定する
        /// </summary>
        /// <param name="header">タイトル部分の文字</param>
        /// <param name="body">本文部分の文字</param>
        public void SetTexts(string header, string body)
        {
            // Each text keeps its own binding field, passed by ref. The callbacks check that their
            // target still exists before writing.
            ActionTagTextBinding.SetText(
                ref _headerBinding,
                this,
                header,
                text =>
                {
                    if (_tmpHeader)
                    {
                        _tmpHeader.text = text;
                    }
                });
            ActionTagTextBinding.SetText(
                ref _bodyBinding,
                this,
                body,
                text =>
                {
                    if (_bodyScrollView)
                    {
                        _bodyScrollView.SetText(text);
                    }
                });
        }

        public void SetBodyDisplayBudget(RectTransform budget)
        {
            // Hands the shared display area to the body scroll view. TutorialMissionUIController
            // calls this right after creating each page.
            _bodyScrollView.SetDisplayBudget(budget);
        }

        /// <summary>
        /// 画像欄に表示するスプライトを設定する
        /// </summary>
        /// <param name="sprite">表示するスプライト</param>
        public void SetImage(Sprite sprite)
        {
            _image.sprite = sprite;
        }

        public void ShowImage()
        {
            // Both non-video states drop the texture reference as well as hiding the RawImage.
            _videoImage.texture = null;
            _videoImage.enabled = false;
            _image.enabled = true;
        }

        public void HideMedia()
        {
            _videoImage.texture = null;
            _videoImage.enabled = false;
            _image.enabled = false;
        }

        public void ShowVideo(Texture texture)
        {
            _videoImage.texture = texture;
            _videoImage.enabled = true;
            _image.enabled = false;
        }
    }
}
