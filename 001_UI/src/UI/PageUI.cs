/*
 * Base for multi-page panels that are stepped through with left and right buttons. InitializeAsync
 * leaves only the first page active and awaits the subclass's InitializePage for each page in
 * array order. Only after that does it wire the buttons and show page 0. Every index change goes
 * through OnPageIndexChanged, which updates button interactability, swaps the active page object,
 * writes the "current/total" label and finally calls the OnPageChanged hook.
 */
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public abstract class PageUI:MonoBehaviour
    {
        [Header("PageごとのgameObject"),SerializeField] private GameObject[] _gameObjectPageArray;
        [Header("左右ボタン関連UI"),SerializeField] private Button          _leftButton;
        [SerializeField]                             private Button          _rightButton;
        [SerializeField]                             private TMPro.TextMeshProUGUI       _tmpPageIndex;
        /// <summary>
        /// Zero-based index into _gameObjectPageArray, kept between 0 and Length-1 by the button
        /// handlers.
        /// </summary>
        private int _indexCurrentPage;
        /// <summary>
        /// The page object currently shown; null until the first page turn.
        /// </summary>
        private GameObject _gameObjectCurrentPage;
        private bool _isInitialized;

        protected int CurrentPageIndex => _indexCurrentPage;

        protected bool IsInitialized => _isInitialized;

        public async UniTask InitializeAsync(CancellationToken cancellationToken = default)
        {
            if (_isInitialized)
                return;

            // A cancellation throws before the listeners are added and the flag is set, so a later
            // call runs the whole loop again.
            cancellationToken.ThrowIfCancellationRequested();

            for (int i = 0; i < _gameObjectPageArray.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pageObject = _gameObjectPageArray[i];
                // Only page 0 stays active; the others are hidden before their setup runs.
                pageObject.SetActive(i == 0);
                // Pages are set up one at a time, each awaited before the next.
                await InitializePage(i, pageObject, cancellationToken);
            }
            _leftButton.onClick.AddListener(OnLeftButtonDown);
            _rightButton.onClick.AddListener(OnRightButtonDown);
            _isInitialized = true;
            // This first call shows page 0 and sets the label and buttons.
            OnPageIndexChanged();
        }

        protected abstract UniTask InitializePage(int pageIndex, GameObject pageObject, CancellationToken cancellationToken
        );

        private void SwitchPageButtonInteractable()
        {
            // On a single-page panel, both buttons become non-interactable.
            _leftButton.interactable = _indexCurrentPage != 0;
            _rightButton.interactable = _indexCurrentPage != _gameObjectPageArray.Length - 1;
        }

        private void TurnPage()
        {
            // A Unity null check, so a destroyed previous page is simply skipped.
            if (_gameObjectCurrentPage)
                _gameObjectCurrentPage.SetActive(false);

            var pageObject = _gameObjectPageArray[_indexCurrentPage];
            if (pageObject)
                pageObject.SetActive(true);
            _gameObjectCurrentPage = pageObject;
        }

        private readonly StringBuilder _pageIndexStringBuilder= new StringBuilder();

        private void SetPageIndexText()
        {
            _pageIndexStringBuilder.Clear();
            // The label is one-based: for example, index 1 of 3 pages shows "2/3".
            _pageIndexStringBuilder.Append(_indexCurrentPage + 1)
                                    .Append("/")
                                    .Append(_gameObjectPageArray.Length);
            _tmpPageIndex.text = _pageIndexStringBuilder.ToString();
        }

        private void OnPageIndexChanged()
        {
            SwitchPageButtonInteractable();
            TurnPage();
            SetPageIndexText();
            // The hook runs last, after the new page is active and the label has been written.
            OnPageChanged(_indexCurrentPage, _gameObjectCurrentPage);
        }

        /// <summary>
        /// 左ボタンを押したら
        /// </summary>
        private void OnLeftButtonDown()
        {
            // The guard keeps the index in range even if this handler is invoked on the first
            // page.
            if (_indexCurrentPage <= 0)
                return;
            _indexCurrentPage--;
            OnPageIndexChanged();
        }

        /// <summary>
        /// 右ボタンを押したら
        /// </summary>
        private void OnRightButtonDown()
        {
            // The guard keeps the index in range even if this handler is invoked on the last page.
            if (_indexCurrentPage >= _gameObjectPageArray.Length - 1)
                return;
            _indexCurrentPage++;
            OnPageIndexChanged();
        }

        protected virtual void OnPageChanged(int pageIndex, GameObject pageObject)
        {
        }
    }
}
