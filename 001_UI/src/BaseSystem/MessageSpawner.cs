/*
 * Shows short floating texts on a UI canvas. A copy of a template prefab is placed at an anchored
 * position, given the text, slid up 100 units over 5 seconds with DOTween, then destroyed. The
 * public Spawn methods resolve a position, either a virtual default supplied by a subclass or a
 * target RectTransform's screen point converted into this object's local space. Every spawn passes
 * a shared 0.5-second cooldown first, and the failure variants also play the UI failure sound.
 * Instance tracks one spawner; a newly awakened one takes its place and destroys the previous
 * one's GameObject.
 */
using Utility.Localization;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sounds;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

namespace BaseSystem
{
    // InGame と Office でスポーン位置が異なるため、 Base に実体を残して InGame 用と Office 用で派生させます
    public class MessageSpawner : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; OnDestroy clears it only if it still points at this object.
        /// </summary>
        public static MessageSpawner Instance { get; private set; }
        /// <summary>
        /// Template kept inactive; each copy is made with UIInputFactory.CreateDisplay and must
        /// carry a RectTransform and a TextMeshProUGUI.
        /// </summary>
        [UIInputDisplayTemplate]
        [SerializeField]
        private GameObject _messageSpawnerPrefab = null;

        // 定数
        private const float ShowDuration = 5f;
        private const float MoveDistance = 100f;
        private const float CoolTime = 0.5f; // 秒
        /// <summary>
        /// Starts at negative infinity so the first request always passes the cooldown check.
        /// </summary>
        private float _lastExecutedTime = float.NegativeInfinity;

        protected virtual void Awake()
        {
            // The newest spawner wins. The old one's OnDestroy then leaves Instance alone, because
            // Instance no longer equals it.
            if (Instance && Instance != this)
            {
                var previous = Instance;
                Instance = this;
                Destroy(previous.gameObject);
            }
            else
            {
                Instance = this;
            }
            if (!_messageSpawnerPrefab)
            {
                Debug.LogError("MessageSpawnerPrefab is null");
                return;
            }
            // Deactivated so the template itself never shows; SpawnInternal activates each copy.
            _messageSpawnerPrefab.SetActive(false);
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Returns a completed task at once; the animation runs on its own. SetUpdate(true) moves
        /// it on unscaled time, so it still plays while time scale is zero, and SetLink ties the
        /// tween to the copy's lifetime.
        /// </summary>
        protected UniTask SpawnInternal(Vector2 anchoredSpawnPos,
                                             string text, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var spawnObj = UIInputFactory.CreateDisplay(_messageSpawnerPrefab, transform, false);
            if (!spawnObj.TryGetComponent<RectTransform>(out var rect))
            {
                throw new NullReferenceException("MessageSpawnerPrefab must have RectTransform.");
            }

            rect.anchoredPosition = anchoredSpawnPos;
            spawnObj.SetActive(true);

            var endPos = anchoredSpawnPos + new Vector2(0, MoveDistance);
            // A copy without a text component is destroyed and nothing is shown, although the
            // caller has already used up the cooldown.
            if (!spawnObj.TryGetComponent<TMPro.TextMeshProUGUI>(out var textComp))
            {
                Destroy(spawnObj);
                return UniTask.CompletedTask;
            }
            textComp.text = text;
            Sequence seq = DOTween.Sequence();
            seq.Append(rect.DOAnchorPos(endPos, ShowDuration))
               .SetUpdate(true)
               .SetLink(spawnObj)
               .OnComplete(() =>
               {
                   Destroy(spawnObj);
               });
            seq.Play();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Unscaled time keeps the cooldown running while paused. Example: accepted at 10.0 s, a
        /// request at 10.3 s is rejected (0.3 &lt; 0.5), and one at 10.6 s is accepted and becomes
        /// the new reference. Rejections leave the reference time unchanged.
        /// </summary>
        private bool TryReserveSpawnExecution(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var now = Time.unscaledTime;
            if (now - _lastExecutedTime < CoolTime)
            {
                return false;
            }

            _lastExecutedTime = now;
            return true;
        }

        /// <summary>
        /// Converts the target's world position to a screen point, then into this spawner's local
        /// rect space; overlay canvases use a null camera on each side. Failure throws instead of
        /// falling back.
        /// </summary>
        protected Vector2 GetAnchoredPosition(RectTransform targetRect)
        {
            if (!targetRect)
            {
                throw new NullReferenceException("Target RectTransform is null.");
            }

            if (!transform.TryGetComponent<RectTransform>(out var selfRect))
            {
                throw new NullReferenceException("MessageSpawner must have RectTransform.");
            }

            var targetCanvas = targetRect.GetComponentInParent<Canvas>();
            var targetCam = targetCanvas && targetCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                          ? targetCanvas.worldCamera
                          : null;

            var screenPoint = RectTransformUtility.WorldToScreenPoint(targetCam, targetRect.position);

            var selfCanvas = GetComponentInParent<Canvas>();
            var selfCam = selfCanvas && selfCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? selfCanvas.worldCamera
                        : null;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    selfRect, screenPoint, selfCam, out var localPoint))
            {
                throw new InvalidOperationException(
                    "Failed to convert target position to MessageSpawner local position.");
            }

            return localPoint;
        }

        /// <summary>
        /// The base class has no default position, so the text-only overloads call
        /// LogDefaultSpawnTargetMissing, which is empty here, and show nothing.
        /// </summary>
        protected virtual bool TryGetDefaultSpawnAnchoredPosition(out Vector2 anchoredPos)
        {
            anchoredPos = default;
            return false;
        }

        protected virtual void LogDefaultSpawnTargetMissing(string methodName)
        {
        }

        /// <summary>
        /// The cooldown is checked before the sound, so rejected requests stay silent.
        /// </summary>
        protected async UniTask SpawnFailedTextAt(string text, Vector2 anchoredSpawnPos, CancellationToken token)
        {
            if (!TryReserveSpawnExecution(token))
            {
                return;
            }

            UISoundPlayer.Instance?.PlayFailedSE(true);
            await SpawnInternal(anchoredSpawnPos, text, token);
        }

        protected async UniTask SpawnTextAt(string text, Vector2 anchoredSpawnPos, CancellationToken token)
        {
            if (!TryReserveSpawnExecution(token))
            {
                return;
            }

            await SpawnInternal(anchoredSpawnPos, text, token);
        }

        public virtual async UniTask SpawnFailed(string messageKey)
        {
            await SpawnFailedText(LocalizedTextGetter.GetMessageData(messageKey));
        }

        public virtual async UniTask SpawnFailed(string messageKey, RectTransform spawnTarget)
        {
            await SpawnFailedText(LocalizedTextGetter.GetMessageData(messageKey), spawnTarget);
        }

        /// <summary>
        /// The token ends with this component, so a call after destruction throws
        /// OperationCanceledException.
        /// </summary>
        public virtual async UniTask SpawnFailedText(string text)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            if (!TryGetDefaultSpawnAnchoredPosition(out var anchoredPos))
            {
                LogDefaultSpawnTargetMissing(nameof(SpawnFailedText));
                return;
            }

            await SpawnFailedTextAt(text, anchoredPos, token);
        }

        /// <summary>
        /// GetAnchoredPosition throws for a null or unconvertible target before any cooldown is
        /// used.
        /// </summary>
        public virtual async UniTask SpawnFailedText(string text, RectTransform spawnTarget)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            await SpawnFailedTextAt(text, GetAnchoredPosition(spawnTarget), token);
        }

        public virtual async UniTask SpawnText(string text)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            if (!TryGetDefaultSpawnAnchoredPosition(out var anchoredPos))
            {
                LogDefaultSpawnTargetMissing(nameof(SpawnText));
                return;
            }

            await SpawnTextAt(text, anchoredPos, token);
        }

        public virtual async UniTask SpawnText(string text, RectTransform spawnTarget)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            await SpawnTextAt(text, GetAnchoredPosition(spawnTarget), token);
        }
    }
}
