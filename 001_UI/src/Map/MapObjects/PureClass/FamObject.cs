/*
 * Base for fam map objects. Parameters come from a per-FamType global bundle. Optional per-object
 * local modifiers pass those values through and announce changes on one static stream. While
 * working, a fam registers itself with a shared FamWorkScheduler. Cursor hover toggles the in/out
 * arrow, and connection changes recolour it. Teardown stops work, marks the object destroyed,
 * unregisters it, and then runs the base removal.
 */
using System;
using System.Collections.Generic;
using Animator.Harvestable;
using Cysharp.Threading.Tasks;
using EditorExtensions;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Fams.Summon.UnSummon;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass.FamObjects;
using R3;
using Sounds;
using Spine.Unity;
using Stats;
using UnityEngine;

namespace Map.MapObjects.PureClass
{
    public abstract class FamObject : ConnectableObject, IRotateAble, IOnCursor
    {
        /// <summary>
        /// A single stream shared by every FamObject. Each event names the fam and the parameter
        /// whose local modifiers changed.
        /// </summary>
        public static Observable<FamLocalParamChanged> OnAnyLocalParamChanged => AnyLocalParamChangedSubject;
        

        #region Fams VisualDirection

        private readonly FamType _famType;
        private readonly FamDirectionPresentation _spineDirection;

        public void SetVisualDirection(Direction4 direction)
        {
            // Ignored once the lease is invalid, so a released object does not animate.
            if (IsLeaseValid) _spineDirection.SetDirection(direction);
        }

        #endregion Fams VisualDirection
        
        #region Skill
        
        private readonly InventoryManager _inv;
        private bool _isPivotDestroyed;
        protected bool IsPivotDestroyed => _isPivotDestroyed;

        #endregion
        
        #region Skill Parameters
        
        private readonly FamRuntimeParamBundle _paramBundle;
        private readonly FamRuntimeParam _workSpeedParam;
        private readonly FamWorkScheduler _workScheduler;
        private FamLocalParamModifierSet _localParamModifiers;
        /// <summary>
        /// Limits the invalid-speed warning to once per run of bad values; see
        /// GetWorkSpeedForProgress.
        /// </summary>
        private bool _hasLoggedInvalidWorkSpeed;
        
        /// <summary>
        /// Static, so all instances publish to the same subject for as long as the type is loaded.
        /// </summary>
        private static readonly Subject<FamLocalParamChanged> AnyLocalParamChangedSubject = new Subject<FamLocalParamChanged>();
        
        public FamRuntimeParamBundle GetParamBundle() => _paramBundle;
        
        #endregion Skill Parameters
        
        #region In Out Arrow

        private readonly InOutArrowMono _inOutArrow;
        private readonly IOPortOutMono[] _arrayIoPortOuts;
        public void OnCursorEnter()
        {
            _inOutArrow.SetEnabled(true);
        }
        public void OnCursorExit()
        {
            _inOutArrow.SetEnabled(false);
        }

        #endregion
        
        #region Construct & Destruct

        protected FamObject(FamObjectParams fop, ConnectableObjParams cop)
            : base(new MapObjectParameters(fop.name, fop.pivot), cop)
        {
            _famType = fop.famType;
            // The Spine component is searched among inactive children too, as are the other
            // lookups on pivot.
            _spineDirection = new FamDirectionPresentation(pivot.GetComponentInChildren<SkeletonAnimation>(true));

            var famCommonParams = FamParamsManager.Instance;
            _paramBundle = famCommonParams.GetBundle(fop.famType);
            // When the bundle has no WorkSpeed entry, GetWorkSpeedPerSec treats the null param as
            // speed 0.
            _paramBundle.TryGetParam(FamParamName.WorkSpeed, out _workSpeedParam);
            _workScheduler = fop.workScheduler;
            
            _inv = fop.inv;
            // The arrow starts hidden and appears only while the cursor is over the fam.
            pivot.TryGetComponent(out _inOutArrow);
            _inOutArrow.SetEnabled(false);
            
            // The callbacks read the address and facing each time they run, and the address falls
            // back to zero when unplaced.
            pivot.GetComponentInChildren<FamSEPlayer>(true)?.Initialize(() => GetAddressGrid()?.GlobalAddress ?? Vector2Int.zero,() => (int)GetCurrentDirection());
            
            // Only output-capable fams collect their port-out monos and reset them to plain white.
            // For others the array stays null, which SetPortOutPreviewToAllOut tolerates.
            if (this is IIoPortOut)
            {
                _arrayIoPortOuts = pivot.GetComponentsInChildren<IOPortOutMono>(true);
                SetPortOutPreviewToAllOut(Color.white);
            }
        }
        #endregion
        public virtual FamType GetFamType()=>_famType;
        
        public InventoryManager GetInventory() => _inv;

        public virtual bool HasAny()
        {
            // True when any inventory slot holds something.
            return GetInventory().GetDB().GetAnyContainsIndex().Item1;
        }

        #region SkillInterface

        public float GetWorkSpeedPerSec()
        {
            // No WorkSpeed parameter means zero speed; otherwise the global current value is
            // passed through the local modifiers.
            if (_workSpeedParam == null)
                return 0f;

            return ApplyLocalParamModifiers(
                FamParamName.WorkSpeed,
                _workSpeedParam,
                _workSpeedParam.GetCurrentValue()
            );
        }

        public float GetEffectiveParamValue(FamParamName paramName)
        {
            // An unknown parameter yields 0 rather than throwing.
            if (!_paramBundle.TryGetParam(paramName, out var param))
                return 0f;

            return ApplyLocalParamModifiers(paramName, param, param.GetCurrentValue());
        }

        public float ApplyLocalParamModifiers(FamParamName paramName, FamRuntimeParam globalParam, float globalValue)
        {
            // With no local modifier set, the global value comes back unchanged.
            return _localParamModifiers?.Apply(paramName, globalParam, globalValue) ?? globalValue;
        }
        
        public void AddOrReplaceLocalParamModifier(string effectKey, FamParamModifierStruct modifier)
        {
            // The set is created on first use. An event is published only when AddOrReplace
            // reports a change.
            _localParamModifiers ??= new FamLocalParamModifierSet();
            if (!_localParamModifiers.AddOrReplace(effectKey, modifier))
                return;

            AnyLocalParamChangedSubject.OnNext(new FamLocalParamChanged(this, modifier.paramName));
        }

        public void RemoveLocalParamModifier(string effectKey)
        {
            // An unknown key does nothing and publishes nothing. An emptied set is dropped, so
            // later lookups skip straight to the global value.
            if (_localParamModifiers == null || !_localParamModifiers.Remove(effectKey, out var paramName))
                return;
            if (_localParamModifiers.IsEmpty)
                _localParamModifiers = null;
            AnyLocalParamChangedSubject.OnNext(new FamLocalParamChanged(this, paramName));
        }

        protected float GetWorkSpeedForProgress()
        {
            float workSpeedPerSec = GetWorkSpeedPerSec();
            // Only positive finite speeds are returned. A valid value re-arms the warning so a
            // later bad run logs again.
            if (workSpeedPerSec > 0f && !float.IsNaN(workSpeedPerSec) && !float.IsInfinity(workSpeedPerSec))
            {
                _hasLoggedInvalidWorkSpeed = false;
                return workSpeedPerSec;
            }

            // Zero or negative speed returns 0 silently. NaN or Infinity also returns 0 but logs
            // once; for example, three NaN reads in a row produce one warning.
            if (!_hasLoggedInvalidWorkSpeed)
            {
                if (float.IsNaN(workSpeedPerSec) || float.IsInfinity(workSpeedPerSec))
                {
                    Debug.LogWarning($"Invalid WorkingSpeed. Work is paused: {GetFamType()} / {workSpeedPerSec}");
                    _hasLoggedInvalidWorkSpeed = true;
                }
            }

            return 0f;
        }

        protected bool BeginWorking()
        {
            // Refuses after teardown, with an invalid lease, with no scheduler, or when the
            // subclass is not IFamWorkTickable. True means the fam is now registered.
            if (_isPivotDestroyed
                || !IsLeaseValid
                || _workScheduler == null
                || this is not IFamWorkTickable tickable)
            {
                return false;
            }

            _workScheduler.Register(tickable);
            return true;
        }

        #endregion SkillInterface

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            // The base call has already stored the link. The arrow is only recoloured if the fam
            // survived meanwhile.
            await base.Connect(myDir, neighbourObj, neighbourIo);
            if (_isPivotDestroyed || !IsLeaseValid) return;
            _inOutArrow.SetTrueColor(myDir);
        }
        public override void Disconnect(Direction4 dir)
        {
            base.Disconnect(dir);
            // Called directly, this recolours the side even when it had no link; AllDisconnect
            // only reaches linked sides.
            _inOutArrow.SetFalseColor(dir);
        }
        public virtual void StopWorking()
        {
            EndWorking();
        }
        public override void OnPivotDestruction()
        {
            // StopWorking may carry subclass logic. EndWorking is repeated after the flag is set,
            // so the fam is unregistered even if an override never reaches it.
            StopWorking();
            _isPivotDestroyed = true;
            EndWorking();
            base.OnPivotDestruction();
        }

        protected void EndWorking()
        {
            // Fams that are not tickable, or have no scheduler, never registered, so there is
            // nothing to remove.
            if (_workScheduler == null || this is not IFamWorkTickable tickable)
                return;

            _workScheduler.Unregister(tickable);
        }

        protected void SetPortOutPreviewToAllOut(Color color, Sprite sprite = null)
        {
            // A no-op for fams without output monos.
            if (_arrayIoPortOuts == null) return;
            foreach (var ioPortOutMono in _arrayIoPortOuts)
            {
                ioPortOutMono.SetItemSprite(sprite, color);
            }
        }


    }

    public struct FamObjectParams
    {
        public string name;
        public GameObject pivot;
        public InventoryManager inv;
        public FamType famType;
        public FamCommonParamsOnBoot famCommonParamsOnBoot;
        public FamWorkScheduler workScheduler;
        
        public FamObjectParams(string name, GameObject pivot, InventoryManager inv, FamType famType, FamCommonParamsOnBoot famCommonParamsOnBoot, FamWorkScheduler workScheduler)
        {
            this.name = name;
            this.pivot = pivot;
            this.inv = inv;
            this.famType = famType;
            this.famCommonParamsOnBoot = famCommonParamsOnBoot;
            this.workScheduler = workScheduler;
        }
    }

    /// <summary>
    /// Payload of OnAnyLocalParamChanged.
    /// </summary>
    public readonly struct FamLocalParamChanged
    {
        public readonly FamObject FamObject;
        public readonly FamParamName ParamName;
        public FamLocalParamChanged(FamObject famObject, FamParamName paramName)
        {
            FamObject = famObject;
            ParamName = paramName;
        }
    }
}
