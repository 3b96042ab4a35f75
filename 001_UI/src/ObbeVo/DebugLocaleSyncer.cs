/*
 * Lets a button press rerun localization setup. Start wires the required Button to SyncAsync,
 * which resets LocalizationInitializer and then initializes it again.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVo
{
    // LocalizationInitializer.ResetInitialization() / InitializeAsync() メソッドが呼べることを確認するスクリプト。
    // 機能を有効にするには、同じGameObjectにButtonコンポーネントがアタッチされている必要がある。isActive=falseだとボタンがクリックできず確認できない。
    [RequireComponent(typeof(Button))]
    public class DebugLocaleSyncer : MonoBehaviour
    {
        private Button _button;
        public void Start()
        {
            _button = GetComponent<Button>();
            // Forget() runs the async sync without awaiting it, so the click handler returns at
            // once.
            _button.onClick.AddListener(() => SyncAsync().Forget());
        }

        private async UniTask SyncAsync()
        {
            Utility.Localization.LocalizationInitializer.ResetInitialization();
            // The reset must come first so that initialization runs again. The token is cancelled
            // when this GameObject is destroyed, which stops a pending initialization.
            await Utility.Localization.LocalizationInitializer.InitializeAsync(this.GetCancellationTokenOnDestroy());
        }
    }
}
