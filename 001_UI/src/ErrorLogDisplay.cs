/*
 * Shows a stored error log when the scene starts and lets the player dismiss it or copy it. Start
 * reads the log once into _currentLog, and both button handlers use that cached text. The view and
 * its button listeners are set up only when the text is non-empty; otherwise the view is hidden.
 * Closing hides the view and clears the log through GlobalErrorHandler. Copying puts the cached
 * text on the system clipboard and shows a toast for ToastDurationSeconds.
 */
using System;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ObbeVo;

public class ErrorLogDisplay : MonoBehaviour
{
    [Header("UI Components")]
    [SerializeField] private GameObject _errorView;
    [SerializeField] private TextMeshProUGUI _headerText;
    [SerializeField] private TextMeshProUGUI _messageText;
    [SerializeField] private Button _closeButton;
    [SerializeField] private Button _copyLogButton;
    [SerializeField] private GameObject _toastMessage;

    /// <summary>
    /// Read once in Start, so the copy handler puts on the clipboard exactly the text that is
    /// shown, without reading the log again.
    /// </summary>
    private string _currentLog;

    private const float ToastDurationSeconds = 2f;

    private void Start()
    {
        // エラー履歴ファイルを読み込み
        _currentLog = GlobalErrorHandler.LoadErrorLog();

        if (!string.IsNullOrEmpty(_currentLog))
        {
            // エラーがあれば表示
            _errorView.SetActive(true);
            _headerText.text = "エラーが発生しました";
            _messageText.text = _currentLog;

            // ボタンのイベント登録
            _closeButton.onClick.AddListener(OnCloseButtonClicked);
            _copyLogButton.onClick.AddListener(OnCopyLogButtonClicked);
        }
        else
        {
            // なければ非表示
            _errorView.SetActive(false);
        }

        // トーストは最初は隠しておく
        if (_toastMessage)
        {
            _toastMessage.SetActive(false);
        }
    }

    private void OnCloseButtonClicked()
    {
        _errorView.SetActive(false);
        GlobalErrorHandler.ClearErrorLog(); // ファイルを削除
    }

    private void OnCopyLogButtonClicked()
    {
        // クリップボードにコピー
        GUIUtility.systemCopyBuffer = _currentLog;

        // トースト表示（2秒）
        ShowToastAsync().Forget();
    }

    private async UniTaskVoid ShowToastAsync()
    {
        // Unity's overloaded bool check treats an unassigned or destroyed toast as false, so the
        // method then returns without waiting.
        if (!_toastMessage)
        {
            return;
        }

        _toastMessage.SetActive(true);
        await UniTask.Delay(TimeSpan.FromSeconds(ToastDurationSeconds));
        _toastMessage.SetActive(false);
    }
}
