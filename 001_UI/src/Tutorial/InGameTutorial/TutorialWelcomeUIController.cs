/*
 * Drives the tutorial's welcome popup. Awake hides the panel and its background, records the
 * starting position and wires the close button to Disable. StartDisplay, awaited by the caller,
 * pops the panel up, fades in the background and types out each body line in turn. After the first
 * three lines it reveals the mission UI, the complete button and the hint, and it ends by fading
 * in _gehenna. IsFinish becomes true only after the close button's Disable has faded the
 * background out.
 */
using System;
using System.Threading;
using Animator;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sounds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Tutorial.InGameTutorial
{
    public class TutorialWelcomeUIController : MonoBehaviour
    {
        [SerializeField] private LayoutGroup _layoutGroupBodyTMPs;
        [SerializeField] private CanvasGroup _gehenna;
        [SerializeField] private Button _buttonClose;
        [SerializeField] private CanvasGroup _welcomeUIBg;
        [SerializeField] private TutorialMissionUIController _tutorialMissionUIController;

        private TextMeshProUGUI[] _bodyTmps;
        private RectTransform _rectTransform;
        private Vector3 _defaultPosition;
        
        public bool IsFinish { get; private set; }

        private void Awake()
        {
            Enable(false);
            _rectTransform = GetComponent<RectTransform>();
            // Passed to PopupFromBelow and restored in OnDestroy. It holds anchoredPosition when a
            // RectTransform is present and the world position otherwise.
            _defaultPosition = _rectTransform ? _rectTransform.anchoredPosition : transform.position;

            _buttonClose.onClick.AddListener(() =>
            {
                Disable(this.GetCancellationTokenOnDestroy()).Forget();
            });


            _bodyTmps = _layoutGroupBodyTMPs.GetComponentsInChildren<TextMeshProUGUI>();

            _welcomeUIBg.gameObject.SetActive(false);
            _welcomeUIBg.alpha = 0;

            IsFinish = false;
        }

        private void Enable(bool isEnable)
        {
            gameObject.SetActive(isEnable);
        }

        private async UniTask Disable(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Listeners are removed first, so further clicks cannot start a second Disable while
            // the fade runs.
            _buttonClose.onClick.RemoveAllListeners();

            Enable(false);

            await _welcomeUIBg.RunAsync(ct, () => _welcomeUIBg.DOFade(0, 0.3f));
            
            IsFinish = true;
            
            Destroy(_welcomeUIBg.gameObject);
        }

        private void HideOnStart()
        {
            foreach (var bodyTmp in _bodyTmps)
            {
                bodyTmp.gameObject.SetActive(false);
            }

            _gehenna.gameObject.SetActive(false);
        }

        public async UniTask StartDisplay(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Linking with the destroy token stops the sequence when either the caller cancels or
            // this object is destroyed.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, this.GetCancellationTokenOnDestroy());
            var linkedToken = linkedCts.Token;
            linkedToken.ThrowIfCancellationRequested();

            HideOnStart();
            Enable(true);
            await this.RunAsync(linkedToken, () =>
            {
                return UIAnimator.PopupFromBelow(transform, _defaultPosition, 0.6f, 300f, false);
            });

            _welcomeUIBg.gameObject.SetActive(true);
            _welcomeUIBg.alpha = 0;
            await _welcomeUIBg.RunAsync(linkedToken, () => _welcomeUIBg.DOFade(1, 0.3f));

            // 行を順次表示する
            for (int i = 0; i < _bodyTmps.Length; i++)
            {
                TextMeshProUGUI bodyTmp = _bodyTmps[i];
                bodyTmp.gameObject.SetActive(true);
                await TypeWriteAnimatorUtility.ShowLoop(bodyTmp, 3, linkedToken);

                switch (i)
                {
                    case 0:
                        // These delays use scaled time (ignoreTimeScale is false), so they stretch
                        // with a lower Time.timeScale and never finish while it is 0.
                        await UniTask.Delay(TimeSpan.FromSeconds(1.0f), false, PlayerLoopTiming.Update, linkedToken);
                        _tutorialMissionUIController.ShowMissionUI().Forget();
                        UISoundPlayer.Instance?.PlaySwishLowSE();
                        break;
                    case 1:
                        await UniTask.Delay(TimeSpan.FromSeconds(2.5f), false, PlayerLoopTiming.Update, linkedToken);
                        _tutorialMissionUIController.ShowCompleteButton().Forget();
                        UISoundPlayer.Instance?.PlaySwishLowSE();
                        break;
                    case 2:
                        await UniTask.Delay(TimeSpan.FromSeconds(1.5f), false, PlayerLoopTiming.Update, linkedToken);
                        _tutorialMissionUIController.SetHintEnable(true);
                        UISoundPlayer.Instance?.PlaySwishLowSE();
                        break;
                }

                // 次の行表示までの間隔
                await UniTask.Delay(TimeSpan.FromSeconds(2.0f), false, PlayerLoopTiming.Update, linkedToken);
            }

            // Alpha is zeroed before activation so _gehenna fades in from transparent rather than
            // showing at its previous alpha.
            _gehenna.alpha = 0;
            _gehenna.gameObject.SetActive(true);
            await _gehenna.RunAsync(linkedToken, () => _gehenna.DOFade(1, 0.3f));

            // StartDisplay never sets IsFinish; only Disable does, after the close button is
            // pressed.
            await UniTask.Delay(TimeSpan.FromSeconds(2.0f), false, PlayerLoopTiming.Update, linkedToken);
        }


        /// <summary>
        /// Restores the position recorded in Awake and destroys the background if Disable has not
        /// already done so. Unity's implicit null check skips a background that was already
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_rectTransform)
            {
                _rectTransform.anchoredPosition = _defaultPosition;
            }
            else
            {
                transform.position = _defaultPosition;
            }

            if (_welcomeUIBg)
            {
                Destroy(_welcomeUIBg.gameObject);
            }
        }
    }
}
