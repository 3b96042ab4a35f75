/*
 * Blinks a TextMeshPro text while its object is active by toggling the component's enabled flag
 * every interval.
 */
using System;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVo
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class NextSymbolBlinker : MonoBehaviour
    {
        [SerializeField] float _blinkInterval = 0.8f;
        TextMeshProUGUI _textMeshProUGUI;
        Color _color;

        void OnEnable()
        {
            _textMeshProUGUI = GetComponent<TextMeshProUGUI>();
            _color = _textMeshProUGUI.color;
            Blink().Forget();
        }

        async UniTask Blink()
        {
            var token = this.GetCancellationTokenOnDestroy();
            // Each pass first shows the text, so re-enabling restores it. The loop ends when the
            // object is found inactive after a delay. It also ends when destruction cancels a
            // delay, which SuppressCancellationThrow reports as true.
            while (gameObject.activeInHierarchy)
            {
                _textMeshProUGUI.enabled = true;
                if (await UniTask.Delay(TimeSpan.FromSeconds(_blinkInterval), cancellationToken: token).SuppressCancellationThrow()) return;
                _textMeshProUGUI.enabled = false;
                if (await UniTask.Delay(TimeSpan.FromSeconds(_blinkInterval), cancellationToken: token).SuppressCancellationThrow()) return;
            }
        }
    }
}
