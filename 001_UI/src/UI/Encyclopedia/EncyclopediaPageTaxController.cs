/*
 * Runs the tax page of the encyclopedia. Initialize checks the serialized references and hooks the
 * back button. OpenAsync builds a new virtualized grid over the tax effects recorded in save data,
 * and TryHandleBack, or the back button, closes the page and returns to the index. Each open
 * disposes the earlier grid first, and LateUpdate lets the open grid refresh its layout every
 * frame. Shutdown, which also runs from OnDestroy, closes the page and unhooks the button, and
 * OpenAsync then returns Failed until Initialize runs again.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaPageTaxController : MonoBehaviour
    {
        [SerializeField] UIInputView _generationView;
        [SerializeField] private Button _pageBackButton;
        [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent _pageBackLocalizer;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private RectTransform _viewport;
        [SerializeField] private RectTransform _content;
        [SerializeField] private GridLayoutGroup _gridLayoutSource;
        [SerializeField] private GameObject _nothingToDisplay;
        [SerializeField] private RectTransform _taxCellTemplate;
        [SerializeField] private TaxEncyclopediaInfoController _infoController;

        private Action _showIndex;
        private TaxEncyclopediaVirtualizedGridController _gridController;
        private bool _isInitialized;
        private bool _isOpen;

        public Graphic InputBodyGraphic => _pageBackButton.targetGraphic;

        public void Initialize(
            EncyclopediaSceneContext context,
            Action showIndex)
        {
            // A null showIndex throws, because TryHandleBack needs it to return to the index.
            _showIndex = showIndex ??
                         throw new ArgumentNullException(nameof(showIndex));
            // Every required serialized reference is checked here, so a missing assignment fails
            // at initialization rather than partway through an open.
            if (!_pageBackButton || !_pageBackLocalizer || !_scrollRect ||
                !_viewport || !_content || !_gridLayoutSource ||
                !_nothingToDisplay || !_taxCellTemplate || !_infoController)
            {
                throw new InvalidOperationException(
                    "EncyclopediaPageTaxController dependencies are not assigned.");
            }

            // Removing the listener before adding it leaves exactly one listener, even when
            // Initialize runs more than once, so a click runs TryHandleBack once.
            _pageBackButton.onClick.RemoveListener(HandleBackButton);
            _pageBackButton.onClick.AddListener(HandleBackButton);
            _pageBackLocalizer.StringReference.TableEntryReference =
                "BackToEncyclopedia";
            _pageBackLocalizer.RefreshString();
            // The template stays inactive in the scene and is only passed to the grid controller
            // in OpenAsync.
            _taxCellTemplate.gameObject.SetActive(false);
            _nothingToDisplay.SetActive(false);
            _infoController.Initialize();
            _isInitialized = true;
        }

        /// <summary>
        /// The checks run in order: not initialized returns Failed, any page other than Tax returns
        /// PageNotRegistered, and an already-cancelled token returns Canceled. Otherwise the page
        /// opens synchronously and returns Succeeded.
        /// </summary>
        public UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken)
        {
            if (!_isInitialized)
            {
                return UniTask.FromResult(
                    EncyclopediaOpenResult.Failed);
            }
            if (request.Page != EncyclopediaPageID.Tax)
            {
                return UniTask.FromResult(
                    EncyclopediaOpenResult.PageNotRegistered);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromResult(
                    EncyclopediaOpenResult.Canceled);
            }

            // Any grid from an earlier open is disposed before it is replaced, so two controllers
            // never drive the same content.
            CloseContent();
            // The layout is rebuilt first, so the scroll view's sizes are current when the grid
            // controller is built from them.
            LayoutRebuilder.ForceRebuildLayoutImmediate(
                _scrollRect.transform as RectTransform);
            _gridController =
                new TaxEncyclopediaVirtualizedGridController(
                    _generationView.GenerationOwner,
                    _scrollRect,
                    _viewport,
                    _content,
                    _gridLayoutSource,
                    _taxCellTemplate,
                    FocusBackButton,
                    _infoController.Show,
                    _infoController.RequestHide);
            var entries = TaxEncyclopediaDataSource.LoadRegisteredEntries();
            _gridController.SetEntries(entries);
            // The placeholder appears only for an empty list, for example when save data records
            // no tax effects.
            _nothingToDisplay.SetActive(entries.Count == 0);
            _isOpen = true;
            // If no cell takes focus, as with zero entries, selection moves to the back button so
            // there is still a focused control.
            if (!_gridController.FocusFirst())
                FocusBackButton();
            return UniTask.FromResult(EncyclopediaOpenResult.Succeeded);
        }

        public bool TryHandleBack()
        {
            // This returns false while the page is closed, so a caller can let other handling deal
            // with the back input.
            if (!_isOpen)
                return false;
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
            ClosePage();
            _showIndex?.Invoke();
            return true;
        }

        public void ClosePage()
        {
            CloseContent();
            _isOpen = false;
            if (_nothingToDisplay)
                _nothingToDisplay.SetActive(false);
            if (_infoController)
                _infoController.Clear();
        }

        public void Shutdown()
        {
            ClosePage();
            if (_pageBackButton)
            {
                _pageBackButton.onClick.RemoveListener(
                    HandleBackButton);
            }

            _isInitialized = false;
        }

        /// <summary>
        /// The grid re-checks its layout every frame, but only while the page is open.
        /// </summary>
        private void LateUpdate()
        {
            if (!_isOpen)
                return;
            _gridController?.RefreshLayoutIfNeeded();
        }

        private void HandleBackButton() => TryHandleBack();

        private void FocusBackButton()
        {
            if (_pageBackButton)
                _pageBackButton.Select();
        }

        private void CloseContent()
        {
            _gridController?.Dispose();
            _gridController = null;
        }

        private void OnDestroy() => Shutdown();
    }
}
