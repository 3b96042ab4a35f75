/*
 * Runs a wand skill as a timed cast on a harvestable object under the cursor. PerformAction
 * reserves the skill cost through the grid's WandSkillExecutor and starts RunCastingAsync, a
 * per-frame loop that adds Time.deltaTime and calls AdvanceCasting. AdvanceCasting fills the
 * progress bar until SkillExecuteHoldTime and then hands the reservation and token source to
 * ExecuteEffectAsync. The target, executor, reservation, token source and voice flag are shared,
 * and CancelCasting tears them down on a second press, a hold cancel, disposal or any failed loop
 * condition. Each async step compares fields with the values it captured, so an older cast never
 * clears a newer one.
 */
using Animator.Spine.Momoko;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams;
using GameState;
using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.Mono.Fam;
using Scene;
using Pact.Pacts.WandPacts;
using System;
using System.Threading;
using UI.Cursor;
using Unlocks.Perks;
using UnityEngine;
namespace Items.Equip.EditIfEquipsAdd.Equips
{
    public class WandEquip : IEquip, IDisposable
    {
        /// <summary>
        /// Set by SetCursorState. It supplies both the hit target and, through its grid manager,
        /// the skill executor.
        /// </summary>
        private CursorHitChecker _cursorHitChecker;

        /// <summary>
        /// アニメーション
        /// </summary>
        private PlayerAnimationController _playerAnimationController;

        /// <summary>
        /// Seconds of casting, counted by the loop's own timer, before the effect runs.
        /// </summary>
        public const float SkillExecuteHoldTime = 3f;
        /// <summary>
        /// 実行中フラグ
        /// </summary>
        private bool _isExecuting;
        /// <summary>
        /// スキル発動（効果実行）済みフラグ
        /// </summary>
        private bool _isExecutedOnThisHold;
        /// <summary>
        /// Harvestable whose circle is shown while casting. CancelCasting hides the circle only if
        /// the lease is still valid.
        /// </summary>
        private HarvestableObject _targetHarvestable;
        /// <summary>
        /// Token source of the current cast. RunCastingAsync disposes it if execution never starts;
        /// otherwise ExecuteEffectAsync disposes it.
        /// </summary>
        private CancellationTokenSource _castingCts;
        /// <summary>
        /// Executor the cost was reserved with. If the grid later reports a different executor, the
        /// cast is cancelled.
        /// </summary>
        private WandSkillExecutor _castingExecutor;
        /// <summary>
        /// Reservation that stays pending for the whole cast. A pending reservation also makes a
        /// new press act as a cancel.
        /// </summary>
        private WandSkillCostReservation _costReservation;
        /// <summary>
        /// Marks that the start voice is playing, so CancelCasting stops it only in that case.
        /// </summary>
        private bool _isCastingVoicePlaying;
        /// <summary>
        /// Permission gate, checked on press, on every loop frame and in IsUsable.
        /// </summary>
        private readonly Func<bool> _canUseWandSkill;
        private bool _isDisposed;

        /// <summary>
        /// Completed task returning null. Every action returns it because the wand places no map
        /// object.
        /// </summary>
        private UniTask<MapObject> unimplementedReturn = UniTask.FromResult<MapObject>(null);

        /// <summary>
        /// Voice ids chosen at random when casting starts and when it completes.
        /// </summary>
        private static readonly string[] WandSkillStartVoiceIds = { "lazy059", "lazy060", "lazy061" };
        private static readonly string[] WandSkillCompleteVoiceIds = { "lazy062", "lazy063", "lazy064" };

        public WandEquip(Func<bool> canUseWandSkill)
        {
            // A null gate is rejected at construction, so later calls can invoke it without a
            // check.
            _canUseWandSkill = canUseWandSkill ?? throw new ArgumentNullException(nameof(canUseWandSkill));
        }


        /// <summary>
        /// Null until a hit checker with a grid manager has been supplied.
        /// </summary>
        private WandSkillExecutor GetSkillExecutor()
        {
            return _cursorHitChecker?.GridManager?.WandSkillExecutor;
        }

        public UniTask<MapObject> PerformAction()
        {
            if (_isDisposed) return unimplementedReturn;

            // ワンド等級保有条件を満たさない場合は発動しない。
            // ボタンが押された瞬間には詠唱を開始せず、既に詠唱中なら中断する。
            if (!_canUseWandSkill())
            {
                CancelCasting();
                return unimplementedReturn;
            }

            // A press during a pending cast cancels it, and a press during execution is swallowed;
            // neither starts a new cast.
            if (TryConsumeCastingCancelAction()) return unimplementedReturn;
            if (_isExecuting) return unimplementedReturn;

            _isExecutedOnThisHold = false;

            // プレイヤーがいない状態でワンドのアクションをしているときに、
            // プレイヤーがシングルトンでリストから取り出そうとすると、
            // 取得できずに、nullが返ってくる
            if (!_playerAnimationController)
            {
                _playerAnimationController = PlayerAnimationController.Instance;
            }

            if (!_playerAnimationController)
            {
                return unimplementedReturn;
            }

            _playerAnimationController.SetPlayerActionType(PlayerAnimationController.PlayerActionAnimType.Wand);

            WandSkillExecutor executor = GetSkillExecutor();
            if (executor == null) return unimplementedReturn;

            // With no skill set, aiming at a harvestable only plays the rebound animation.
            if (!executor.IsSetSkill())
            {
                if (_cursorHitChecker?.HitMapObjectClass is HarvestableObject hitHarvestable)
                {
                    _playerAnimationController.SetPlayerActionType(PlayerAnimationController.PlayerActionAnimType.Rebounded);
                }
            }

            if (executor.IsSetSkill())
            {
                // Passing true shows the not-owned message when the land check fails.
                if (!IsUsable(true))
                {
                    _targetHarvestable = null;
                    return unimplementedReturn;
                }

                HarvestableObject targetHarvestable = _cursorHitChecker?.HitMapObjectClass as HarvestableObject;
                if (targetHarvestable != null)
                {
                    // BeginCasting fails when the cost cannot be reserved, which plays the rebound
                    // animation instead.
                    if (BeginCasting(executor))
                    {
                        _playerAnimationController.BeginWandSkillCastingAnimation();
                        targetHarvestable.GetEffectExecutor().EnableCircle(true);
                        _targetHarvestable = targetHarvestable;

                        ZalraliaSceneManager.PlayVoiceRandom(WandSkillStartVoiceIds);
                        _isCastingVoicePlaying = true;

                        // The loop runs detached, so PerformAction returns at once while casting
                        // continues frame by frame.
                        RunCastingAsync(executor, targetHarvestable, _castingCts).Forget();
                    }
                    else
                    {
                        _playerAnimationController.SetPlayerActionType(PlayerAnimationController.PlayerActionAnimType.Rebounded);
                    }
                }
            }

            return unimplementedReturn;
        }

        /// <summary>
        /// The hold counter is not used; the casting loop keeps its own time.
        /// </summary>
        public UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            return unimplementedReturn;
        }

        /// <summary>
        /// Returns true only when execution has been handed off. Any stale executor, unset skill,
        /// invalid target or non-pending reservation cancels the cast. For example, holdCounter 1.5
        /// sets progress 0.5, and at 3 or more the circle and bar are hidden and ExecuteEffectAsync
        /// starts.
        /// </summary>
        private bool AdvanceCasting(float holdCounter)
        {
            if (_isExecuting) return false;

            if (_isExecutedOnThisHold) return false;

            WandSkillExecutor executor = GetSkillExecutor();
            if (executor == null || executor != _castingExecutor)
            {
                CancelCasting();
                return false;
            }
            if (!executor.IsSetSkill())
            {
                CancelCasting();
                return false;
            }

            HarvestableObject targetHarvestable = _targetHarvestable;
            if (targetHarvestable == null || !targetHarvestable.IsLeaseValid || !targetHarvestable.pivot
                || _costReservation == null || !_costReservation.IsPending)
            {
                CancelCasting();
                return false;
            }

            if (holdCounter < SkillExecuteHoldTime)
            {
                SetCastingProgress(holdCounter / SkillExecuteHoldTime);
                return false;
            }

            targetHarvestable.GetEffectExecutor().EnableCircle(false);

            SetCastingProgressVisible(false);
            _isExecutedOnThisHold = true;
            WandSkillCostReservation costReservation = _costReservation;
            CancellationTokenSource castingCts = _castingCts;
            ExecuteEffectAsync(targetHarvestable, executor, costReservation, castingCts).Forget();
            return true;
        }

        /// <summary>
        /// The loop stops as soon as any shared field no longer matches this cast. The first yield
        /// comes before the first increment, so counting starts one frame after the press.
        /// </summary>
        private async UniTask RunCastingAsync(WandSkillExecutor executor, HarvestableObject target, CancellationTokenSource castingCts)
        {
            if (castingCts == null) return;
            float holdCounter = 0f;
            bool executionStarted = false;
            CancellationToken cancellationToken = castingCts.Token;
            try
            {
                while (!executionStarted && !_isDisposed && _canUseWandSkill()
                       && !_isExecuting && _castingCts == castingCts && _castingExecutor == executor && _targetHarvestable == target
                       && _costReservation != null && _costReservation.IsPending)
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                    holdCounter += Time.deltaTime;
                    executionStarted = AdvanceCasting(holdCounter);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // If _castingCts was replaced or cleared, cleanup is already done or belongs to a
                // newer cast, so only this cast's own token source is disposed.
                if (!executionStarted && _castingCts == castingCts)
                {
                    CancelCasting();
                }

                if (!executionStarted)
                {
                    castingCts.Dispose();
                }
            }
        }

        /// <summary>
        /// A pending reservation means the cast continues after the button is released; only a
        /// later press or a hold cancel stops it.
        /// </summary>
        public void PerformHoldEndAction()
        {
            _isExecutedOnThisHold = false;
            if (_costReservation is {IsPending: true}) return;

            SetCastingProgressVisible(false);
            CancelCasting();
        }

        public void PerformHoldCancelAction()
        {
            _isExecutedOnThisHold = false;
            SetCastingProgressVisible(false);
            CancelCasting();
        }

        /// <summary>
        /// Stores the hit checker for later calls and returns a cursor showing the item sprite with
        /// the preview off.
        /// </summary>
        public CursorState SetCursorState(string itemID, CursorHitChecker hitChecker)
        {
            _cursorHitChecker = hitChecker;
            CursorState cursor = CursorState.WithCursorSprite(ItemParamGetter.GetSprite(itemID));
            cursor.showPreview = false;
            return cursor;
        }

        /// <summary>
        /// Guard failures still roll back the reservation and dispose the token source, because
        /// ownership of both was handed here.
        /// </summary>
        private async UniTask ExecuteEffectAsync(MapObject targetObject, WandSkillExecutor executor, WandSkillCostReservation costReservation, CancellationTokenSource castingCts)
        {
            if (_isExecuting || !_playerAnimationController || executor == null
                || costReservation == null || castingCts == null)
            {
                costReservation?.Rollback();
                castingCts?.Dispose();
                return;
            }

            try
            {
                _isExecuting = true;
                _playerAnimationController.CompleteWandSkillCastingAnimation();

                // The 0.3 s delay can still be cancelled through the cast's token, for example by
                // a hold cancel or Dispose. After the delay, the effect runs on the game state's
                // destroy token instead.
                await UniTask.Delay(TimeSpan.FromSeconds(0.3f), false, PlayerLoopTiming.Update, castingCts.Token);
                castingCts.Token.ThrowIfCancellationRequested();

                _isCastingVoicePlaying = false;
                ZalraliaSceneManager.PlayVoiceRandom(WandSkillCompleteVoiceIds);

                await executor.ExecuteEffectAsync(targetObject, costReservation,
                    GameStateManager.Instance.GetCancellationTokenOnDestroy());
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The shared fields are cleared only if they still belong to this execution, so a
                // cast started meanwhile is kept.
                costReservation.Rollback();

                if (_costReservation == costReservation)
                {
                    _costReservation = null;
                }
                if (_castingExecutor == executor)
                {
                    _castingExecutor = null;
                }
                if (_castingCts == castingCts)
                {
                    _castingCts = null;
                }

                castingCts.Dispose();
                _isExecuting = false;
            }
        }
        /// <summary>
        /// Any earlier cast is cancelled first, so only one reservation is pending at a time.
        /// Nothing is stored unless the cost reservation succeeds.
        /// </summary>
        private bool BeginCasting(WandSkillExecutor executor)
        {
            CancelCasting();
            if (_isDisposed || !_canUseWandSkill()) return false;

            WandSkillCostReservation costReservation;
            if (!executor.TryReserveCost(out costReservation)) return false;

            _castingExecutor = executor;
            _costReservation = costReservation;
            _castingCts = new CancellationTokenSource();
            return true;
        }

        /// <summary>
        /// Returns true when a press should be swallowed: during execution without cancelling, or
        /// during a pending cast after cancelling it.
        /// </summary>
        public bool TryConsumeCastingCancelAction()
        {
            if (_isDisposed) return false;
            if (_isExecuting) return true;
            if (_costReservation is not { IsPending: true }) return false;

            _isExecutedOnThisHold = false;
            CancelCasting();
            return true;
        }

        /// <summary>
        /// Unity's destroyed-object check decides whether the animation can be cancelled; a
        /// destroyed controller only has its reference cleared.
        /// </summary>
        private void CancelCasting()
        {
            PlayerAnimationController playerAnimationController = _playerAnimationController;
            if (playerAnimationController)
            {
                playerAnimationController.CancelWandSkillCastingAnimation();
            }
            else
            {
                _playerAnimationController = null;
            }

            CancellationTokenSource castingCts = _castingCts;
            // Clearing the field before cancelling makes the loop's finally see a different token
            // source, so it disposes its own without calling CancelCasting again.
            _castingCts = null;
            castingCts?.Cancel();

            _costReservation?.Rollback();
            _costReservation = null;
            _castingExecutor = null;

            if (_targetHarvestable is
                {
                    IsLeaseValid: true
                } && _targetHarvestable.pivot)
            {
                _targetHarvestable.GetEffectExecutor().EnableCircle(false);
            }

            _targetHarvestable = null;
            SetCastingProgressVisible(false);
            if (!_isCastingVoicePlaying) return;

            ZalraliaSceneManager.StopVoice();
            _isCastingVoicePlaying = false;
        }

        /// <summary>
        /// Returns false and clears the stale reference when the animation controller has been
        /// destroyed, and also returns false when it has no progress UI.
        /// </summary>
        private bool TryGetWorkingProgressUI(out WorkingProgressUI workingProgressUI)
        {
            workingProgressUI = null;

            PlayerAnimationController playerAnimationController = _playerAnimationController;
            if (!playerAnimationController)
            {
                _playerAnimationController = null;
                return false;
            }

            workingProgressUI = playerAnimationController.WorkingProgressUI;
            if (!workingProgressUI) return false;

            return true;
        }

        private void SetCastingProgress(float progress)
        {
            if (!TryGetWorkingProgressUI(out WorkingProgressUI workingProgressUI)) return;

            workingProgressUI.gameObject.SetActive(true);
            workingProgressUI.SetProgress(progress);
        }

        private void SetCastingProgressVisible(bool isVisible)
        {
            if (!TryGetWorkingProgressUI(out WorkingProgressUI workingProgressUI)) return;

            workingProgressUI.gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// Later calls do nothing. Every public entry point checks _isDisposed first.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            _isDisposed = true;
            CancelCasting();
            _cursorHitChecker = null;
            _playerAnimationController = null;
        }

        public bool IsUsable()
        {
            return IsUsable(false);
        }

        private bool IsUsable(bool isShowErrorMessage)
        {
            if (_isDisposed || !_canUseWandSkill()) return false;

            WandSkillExecutor executor = GetSkillExecutor();

            if (executor == null) return false;

            // 販売中かつ未開拓地はワンド範囲選択可。購入候補外の他人地では従来通り使えない。
            ParentGrid hitGrid = _cursorHitChecker?.HitChildGrid?.ParentGrid;
            // Land that is for sale and not yet owned may also be targeted once the perk is
            // unlocked, but only at an object already found there; owned land always can be.
            bool canSelectTargetLand = hitGrid?.CanPurchase == true
                                       && _cursorHitChecker?.HitMapObjectClass?.IsFound() == true
                                       && PerkEffectService.IsFeatureEnabled("UnlockTargetLandCanPurchase");

            // On land that passes this check, the executor decides usability for the object hit;
            // otherwise the message is shown only when requested.
            if (hitGrid?.IsOwn == true || canSelectTargetLand)
            {
                return executor.IsUsable(_cursorHitChecker.HitMapObjectClass);
            }

            if (isShowErrorMessage)
            {
                MessageSpawner.Instance?.SpawnFailed("HitGridNotOwn");
            }
            return false;
        }
    }
}
