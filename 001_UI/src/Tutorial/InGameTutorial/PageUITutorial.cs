/*
 * Tutorial pager that fills each page view with localized header and body text plus an
 * Addressables-loaded hint sprite, and plays a video on pages that have an override.
 * InitializePage prepares one page's texts and image and keeps the sprite's handle until this
 * object is destroyed. OnEnable and OnPageChanged refresh the current page's texts and media while
 * active, and OnDisable stops any video and shows the image again. Text keys are built from the
 * mission index, a key part and the page index.
 */
using System;
using System.Text;
using Cysharp.Threading.Tasks;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Tutorial.InGameTutorial
{
    public class PageUITutorial : PageUI
    {
        [Header("ミッション番号（キー取得に使用）")]
        [SerializeField] int _indexMission;
        /// <summary>
        /// Indexed by page number; every page that is initialized or shown must have an entry.
        /// </summary>
        [SerializeField] TutorialPageView[] _pageViews;
        [SerializeField] TutorialPageMediaPresenter _mediaPresenter;
        /// <summary>
        /// Empty by default, so pages show their static image unless an override matches.
        /// </summary>
        [SerializeField] TutorialPageVideoOverride[] _videoOverrides = Array.Empty<TutorialPageVideoOverride>();
        /// <summary>
        /// Shared between calls and cleared on each one, so GetTextBody cannot nest.
        /// </summary>
        readonly StringBuilder _stringBuilderTmpKey = new();

        void OnEnable()
        {
            if (!IsInitialized)
                return;

            RefreshCurrentPageText();
            RefreshCurrentPageMedia();
        }

        void OnDisable()
        {
            if (_mediaPresenter)
                _mediaPresenter.StopAndShowImage();
        }

        public void SetBodyDisplayBudget(RectTransform budget)
        {
            foreach (var pageView in _pageViews)
                pageView.SetBodyDisplayBudget(budget);
        }

        /// <summary>
        /// Builds the raw key before resolving it. For example, mission 3, page 1 and "_hint_p"
        /// give "InGameMission3_hint_p1". The resolved key is then looked up and its table links
        /// are replaced.
        /// </summary>
        string GetTextBody(int pageIndex, string key)
        {
            _stringBuilderTmpKey.Clear();
            return Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                Utility.Localization.LocalizedTextGetter.GetTutorialData(
                    TutorialHintTextKeyResolver.Resolve(
                        _stringBuilderTmpKey.Append("InGameMission")
                            .Append(_indexMission)
                            .Append(key)
                            .Append(pageIndex)
                            .ToString(),
                        BaseSystem.BuildDefinition.CurrentBuild)
                )
            );
        }

        protected override async UniTask InitializePage(int pageIndex, GameObject pageObject, System.Threading.CancellationToken cancellationToken)
        {
            // Fails loudly when a page has no assigned view, instead of leaving it blank.
            if (_pageViews == null || pageIndex >= _pageViews.Length || !_pageViews[pageIndex])
                throw new InvalidOperationException($"{nameof(PageUITutorial)}: PageView[{pageIndex}] が未設定です。Mission={_indexMission}");

            var pageView = _pageViews[pageIndex];
            pageView.SetTexts(
                GetTextBody(pageIndex, "_hint_header_p"),
                GetTextBody(pageIndex, "_hint_p")
            );

            var address = TutorialHintImageAddresses.GetAddress(_indexMission, pageIndex);
            var hintImage = await AddressableSystems.AddressablesLoader.LoadAssetAsync<Sprite>(address);
            // Tracks whether ownership of the loaded handle passed to the destroy callback. If
            // cancellation or Instantiate throws first, the finally block releases it at once.
            var keepHandle = false;
            try
            {
                // Checked after the load, so a cancelled setup releases the asset instead of
                // showing it.
                cancellationToken.ThrowIfCancellationRequested();

                // The sprite copy still uses the loaded texture, so the handle is held until this
                // object is destroyed and the page keeps a usable image.
                var instance = UnityEngine.Object.Instantiate(hintImage, transform);
                pageView.SetImage(instance);
                // The release is tied to destruction, not to disabling, so the image survives
                // deactivation.
                this.GetCancellationTokenOnDestroy().Register(() => AddressableSystems.AddressablesLoader.Release(address));
                keepHandle = true;
            }
            finally
            {
                if (!keepHandle)
                    AddressableSystems.AddressablesLoader.Release(address);
            }
        }

        protected override void OnPageChanged(int pageIndex, GameObject pageObject)
        {
            // Inactive pagers skip the refresh; OnEnable does it once they become active.
            if (!isActiveAndEnabled)
                return;

            RefreshCurrentPageText();
            RefreshCurrentPageMedia();
        }

        void RefreshCurrentPageText()
        {
            // Unlike the media refresh, this has no bounds check, so CurrentPageIndex must be a
            // valid index into _pageViews.
            _pageViews[CurrentPageIndex].SetTexts(
                GetTextBody(CurrentPageIndex, "_hint_header_p"),
                GetTextBody(CurrentPageIndex, "_hint_p")
            );
        }

        void RefreshCurrentPageMedia()
        {
            if (!_mediaPresenter || _pageViews == null || CurrentPageIndex >= _pageViews.Length)
                return;

            var pageView = _pageViews[CurrentPageIndex];
            var video = GetVideoAddress(CurrentPageIndex);
            // No override, or a blank address, falls back to the static image.
            if (string.IsNullOrWhiteSpace(video))
            {
                _mediaPresenter.StopAndShowImage();
                pageView.ShowImage();
                return;
            }

            // The token ends only on destroy; OnDisable stops playback through StopAndShowImage
            // instead.
            _mediaPresenter.ShowVideoAsync(video, pageView, this.GetCancellationTokenOnDestroy()).Forget();
        }

        /// <summary>
        /// The first non-null override with a matching page index wins; later duplicates are
        /// ignored.
        /// </summary>
        string GetVideoAddress(int pageIndex)
        {
            if (_videoOverrides == null)
                return null;

            foreach (var videoOverride in _videoOverrides)
            {
                if (videoOverride != null && videoOverride.PageIndex == pageIndex)
                    return videoOverride.VideoAddress;
            }

            return null;
        }

        [Serializable]
        sealed class TutorialPageVideoOverride
        {
            [SerializeField] int _pageIndex;
            [SerializeField] string _videoAddress;
            public int PageIndex => _pageIndex;
            public string VideoAddress => _videoAddress;
        }
    }
}
