/*
 * Plays the player's entry drop and handles going into and climbing out of the hole.
 * PlayAnimationAsync picks a voice pair from a saved play count and drops the player transform
 * from above while the camera zooms in. MoveAsync shows the hole on landing, and the drop then
 * shakes the camera and restores the sorting layer and the Act track. EnterHole and the exit
 * methods share _isInHole and _isExitingHole: entering is ignored during an exit, and an exit runs
 * only from the hole and not twice at once. Each tween helper snaps a still-existing target to its
 * end or original position in finally, including on cancellation.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using Utility.SaveData;

namespace Animator.Spine.Momoko
{
    [RequireComponent(typeof(PlayerMover))]
    public class PlayerDropAnimation : MonoBehaviour
    {
        /// <summary>
        /// Height in world units the player starts above its resting position; with 60 and a
        /// 2-second fall, the player covers 60 units in 2 seconds, slowly at first because of
        /// InCubic.
        /// </summary>
        [SerializeField]
        private float _fallYOffset = 60f;
        [SerializeField]
        private float _fallDuration = 2f;
        [SerializeField]
        private float _shakeDuration = 0.35f;
        [SerializeField]
        private float _shakeStrength = 0.35f;
        [SerializeField]
        private int _shakeVibrato = 30;
        /// <summary>
        /// Local z distance the camera starts from its resting position before zooming back.
        /// </summary>
        [SerializeField]
        private float _zoomZOffset = 20f;
        /// <summary>
        /// Pairs a voice played as the drop starts with one played on landing; a null
        /// LandingVoiceId means no landing voice.
        /// </summary>
        private readonly struct EntryVoicePattern
        {
            public readonly string SkyVoiceId;
            public readonly string LandingVoiceId;

            public EntryVoicePattern(string skyVoiceId, string landingVoiceId)
            {
                SkyVoiceId = skyVoiceId;
                LandingVoiceId = landingVoiceId;
            }
        }

        [SerializeField] private SortingGroup _sortingGroupPlayerPivot;
        [SerializeField] private PlayerAnimationController _spine;
        [SerializeField] PlayerVisualStateController _playerVisualStateController;
        [SerializeField] private AudioSource _holeSound;

        private Transform _playerTransform;

        [SerializeField]
        private Transform _cameraTransform;

        [SerializeField]
        private AudioSource _fallSound;
        /// <summary>
        /// Captured in Awake before any exit tween moves the Spine transform, so every exit returns
        /// to this same local position.
        /// </summary>
        private Vector3 _spineDefaultLocalPosition;

        /// <summary>
        /// Below 4 plays a fixed pattern is used, below 20 a random early pattern, and from 20 on a
        /// random pattern with no landing voice.
        /// </summary>
        private const int ForceDefaultVoiceCountThreshold = 4;
        private const int ExpectedVoiceCountThreshold = 20;

        private void Awake()
        {
            _spineDefaultLocalPosition = _spine.transform.localPosition;
        }

        public async UniTask PlayAnimationAsync(CancellationToken token)
        {
            // Drawn on the Default layer during the fall and switched back to MapObject after the
            // shake.
            _sortingGroupPlayerPivot.sortingLayerName = "Default";
            // Hides the hole first; the hole sound plays only if the visibility actually changed.
            SetHoleVisible(false);

            // The count read here is incremented only at the very end, so a drop cancelled midway
            // does not advance the voice progression.
            EntryVoicePattern voicePattern = SelectVoicePattern(ZalraliaSaveDataAccessor.GetEntryInGameVoicePlayCount());
            Scene.ZalraliaSceneManager.PlayVoice(voicePattern.SkyVoiceId);

            _playerTransform = GetComponent<PlayerMover>().transform;
            // The spawn clip is set front-facing and looping on the Act track, and is cleared
            // after the shake.
            _spine.SetAnim(PlayerAnimationController.PlayerSpineTrack.Act, "act_spawn", false, true);
            _fallSound.gameObject.SetActive(true);

            // Fall and zoom run together; with a 2-second fall the zoom waits about 0.67 s and
            // lasts about 0.67 s, so it ends near 1.33 s, before the player lands at 2 s.
            await UniTask.WhenAll(
                MoveAsync(token, _fallYOffset, _fallDuration),
                ZoomAsync(token, _fallDuration / 3, _fallDuration / 3, _zoomZOffset)
            );
            // The landing voice follows the fall, after MoveAsync has shown the hole.
            if (!string.IsNullOrEmpty(voicePattern.LandingVoiceId))
            {
                Scene.ZalraliaSceneManager.PlayVoice(voicePattern.LandingVoiceId);
            }

            await ShakeAsync(token, _shakeDuration, _shakeStrength, _shakeVibrato);
            _sortingGroupPlayerPivot.sortingLayerName = "MapObject";
            _spine.SetEmptyAnim(PlayerAnimationController.PlayerSpineTrack.Act,0f);
            Destroy(_fallSound.gameObject);
            ZalraliaSaveDataAccessor.IncrementEntryInGameVoicePlayCount();
        }

        /// <summary>
        /// For example, a count of 3 returns the fixed pair. Counts 4 through 19 pick one of three
        /// with Random.Range(0, 3), whose upper bound is exclusive, and 20 or more pick one of
        /// three patterns that have no landing voice.
        /// </summary>
        private static EntryVoicePattern SelectVoicePattern(int playCount)
        {
            if (playCount < ForceDefaultVoiceCountThreshold)
            {
                return new EntryVoicePattern("lazy014_1", "lazy014_2");
            }

            if (playCount < ExpectedVoiceCountThreshold)
            {
                return UnityEngine.Random.Range(0, 3) switch
                {
                    0 => new EntryVoicePattern("lazy014_1", "lazy014_2"),
                    1 => new EntryVoicePattern("lazy015_1", "lazy015_2"),
                    _ => new EntryVoicePattern("lazy016", null)
                };
            }

            return UnityEngine.Random.Range(0, 3) switch
            {
                0 => new EntryVoicePattern("lazy017", null),
                1 => new EntryVoicePattern("lazy018", null),
                _ => new EntryVoicePattern("lazy019", null)
            };
        }


        /// <summary>
        /// Returns whether the visibility actually changed, and plays the hole sound only then, so
        /// repeated calls with the same value stay silent.
        /// </summary>
        private bool SetHoleVisible(bool isVisible)
        {
            var isChanged = _playerVisualStateController.SetHoleVisible(isVisible);
            if (isChanged)
            {
                _holeSound.Play();
            }

            return isChanged;
        }

        private bool _isInHole;
        private bool _isExitingHole;

        /// <summary>
        /// False only while an exit is running.
        /// </summary>
        public bool CanEnterHole => !_isExitingHole;

        public void EnterHole() => EnterHoleInternal(false);

        public void EnterHoleWithRandomLandingVoice() => EnterHoleInternal(true);

        /// <summary>
        /// Ignored during an exit. The random landing voice plays only when this call is the one
        /// that made the hole visible.
        /// </summary>
        private void EnterHoleInternal(bool playRandomLandingVoice)
        {
            if (_isExitingHole)
            {
                return;
            }

            _isInHole = true;
            if (SetHoleVisible(true) && playRandomLandingVoice)
            {
                Scene.ZalraliaSceneManager.PlayVoiceRandom("lazy014_2", "lazy015_2");
            }
        }

        public UniTask ExitFromHole(CancellationToken token, Action onExitStarted = null)
        {
            return ExitFromHoleInternal(token, onExitStarted, hideHoleBeforePauseWait: false);
        }

        public UniTask ExitFromHoleByPlayerInput(CancellationToken token, Action onExitStarted = null)
        {
            return ExitFromHoleInternal(token, onExitStarted, hideHoleBeforePauseWait: true);
        }

        /// <summary>
        /// Both public exits lead here; hideHoleBeforePauseWait decides whether onExitStarted runs
        /// and the hole is hidden immediately, or only after pausing ends.
        /// </summary>
        private async UniTask ExitFromHoleInternal(
            CancellationToken token,
            Action onExitStarted,
            bool hideHoleBeforePauseWait)
        {
            // Exits only from the hole and not while another exit runs, so an overlapping call
            // returns without touching the transform.
            if (!_isInHole || _isExitingHole)
            {
                return;
            }

            // Checked before the flag is set, so a call that is already cancelled leaves the state
            // unchanged.
            token.ThrowIfCancellationRequested();
            _isExitingHole = true;

            Transform target = _spine.transform;
            Vector3 endPosition = _spineDefaultLocalPosition;
            // The Spine visual starts 1 local unit above rest and drops back to it over 0.2 s with
            // InOutBounce.
            Vector3 startPosition = endPosition + new Vector3(0, 1, 0);

            target.localPosition = startPosition;

            try
            {
                if (hideHoleBeforePauseWait)
                {
                    onExitStarted?.Invoke();
                    SetHoleVisible(false);
                }

                // Waits, checking each Update, until the pause ends; a cancelled token ends the
                // wait with an exception, and the finally block still restores state.
                await UniTask.WaitWhile(
                    ZALRALIATimeScale.IsPausing,
                    PlayerLoopTiming.Update,
                    token);
                // Objects may have been destroyed during the wait; Unity's bool checks catch that,
                // and returning here still runs the finally block.
                if (!this || !target || !_spine || !_playerVisualStateController)
                {
                    return;
                }

                if (!hideHoleBeforePauseWait)
                {
                    onExitStarted?.Invoke();
                    SetHoleVisible(false);
                }

                await ZalraliaTweenRunner.RunAsync(
                    target,
                    token,
                    () => target.DOLocalMoveY(endPosition.y, 0.2f)
                        .SetEase(Ease.InOutBounce));
            }
            finally
            {
                // Runs on success, early return or cancellation. It snaps the visual back, hides
                // the hole when the components still exist, and clears both flags so later enter
                // and exit calls work.
                if (target)
                {
                    target.localPosition = endPosition;
                }

                if (this && _spine && _playerVisualStateController)
                {
                    SetHoleVisible(false);
                }

                _isInHole = false;
                _isExitingHole = false;
            }
        }

        /// <summary>
        /// Starts the target moveYOffset above its current position and tweens it back down,
        /// snapping it to the end in finally.
        /// </summary>
        private async UniTask MoveAsync(CancellationToken token, float moveYOffset, float duration)
        {
            token.ThrowIfCancellationRequested();

            Transform target = _playerTransform;
            Vector3 endPosition = target.position;
            Vector3 startPosition = endPosition + new Vector3(0, moveYOffset, 0);

            target.position = startPosition;

            try
            {
                await ZalraliaTweenRunner.RunAsync(
                    target,
                    token,
                    () => target.DOMoveY(endPosition.y, duration)
                        .SetEase(Ease.InCubic));
            }
            finally
            {
                if (target)
                {
                    target.position = endPosition;
                }
            }

            // Rechecked after the tween so a cancelled drop does not reach EnterHole and show the
            // hole.
            token.ThrowIfCancellationRequested();
            EnterHole();
        }

        /// <summary>
        /// Pushes the camera zoomZOffset along local z, waits delayDuration, then tweens it back to
        /// its starting z.
        /// </summary>
        private async UniTask ZoomAsync(
            CancellationToken token,
            float delayDuration,
            float zoomDuration,
            float zoomZOffset)
        {
            token.ThrowIfCancellationRequested();

            Transform target = _cameraTransform;
            Vector3 endPosition = target.localPosition;
            Vector3 startPosition = endPosition + new Vector3(0, 0, zoomZOffset);

            target.localPosition = startPosition;

            try
            {
                await UniTask.Delay(
                    TimeSpan.FromSeconds(delayDuration),
                    cancellationToken: token);
                // A camera destroyed during the delay ends the zoom as a cancellation instead of
                // tweening a missing transform.
                if (!target)
                {
                    throw new OperationCanceledException(token);
                }

                await ZalraliaTweenRunner.RunAsync(
                    target,
                    token,
                    () => target.DOLocalMoveZ(endPosition.z, zoomDuration)
                        .SetEase(Ease.InCubic));
            }
            finally
            {
                if (target)
                {
                    target.localPosition = endPosition;
                }
            }
        }

        /// <summary>
        /// Shakes around the recorded local position and restores it in finally, so an interrupted
        /// shake leaves no offset.
        /// </summary>
        private async UniTask ShakeAsync(
            CancellationToken token,
            float duration,
            float strength,
            int vibrato)
        {
            token.ThrowIfCancellationRequested();

            Transform target = _cameraTransform;
            Vector3 originalPosition = target.localPosition;

            try
            {
                await ZalraliaTweenRunner.RunAsync(
                    target,
                    token,
                    () => target.DOShakePosition(duration, strength, vibrato)
                        .SetEase(Ease.OutCubic));
            }
            finally
            {
                if (target)
                {
                    target.localPosition = originalPosition;
                }
            }
        }
    }
}
