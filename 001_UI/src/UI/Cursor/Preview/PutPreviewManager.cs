/*
 * Owns the placement preview for one cursor. SetPutDirection stores the direction object and
 * builds the rotation input. InitializeAsync then builds a PutPreviewCreator from that direction,
 * and the preview object and cube are read from that creator on every access. If SetPutDirection
 * has not run first, only a warning is logged and the creator is built with a null direction.
 * CreateCubeOperators reads the cube immediately, so it has to follow InitializeAsync.
 * ActivatePreview toggles the preview and the rotation subscription together, and OnDestroy
 * releases both.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Input.PlayerAction;
using Items.Equip.EditIfEquipsAdd.Equips;
using Map.MapObjects.Mono;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI.Cursor.Preview
{
    public class PutPreviewManager : MonoBehaviour
    {
        /// <summary>
        /// Both properties throw until InitializeAsync has assigned _putPreviewCreator.
        /// </summary>
        GameObject previewInstance => _putPreviewCreator.PreviewInstance;
        PreviewCubeMono cubeInstance => _putPreviewCreator.CubeInstance;
        public PutDirection PutDirection => _putDirection;
        PutDirection _putDirection;
        PutPreviewInput _putPreviewInput;
        /// <summary>
        /// Guards every use of _putPreviewInput, which exists only after SetPutDirection.
        /// </summary>
        bool _isSetPutDirection;
        PutPreviewCreator _putPreviewCreator;
        
        public async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!_isSetPutDirection) Debug.LogWarning("No Put Direction or Prefab");
            
            var putPreviewCreator = await PutPreviewCreator.CreateAsync(_putDirection);
            _putPreviewCreator = putPreviewCreator;
        }

        public void CreateCubeOperators(CursorHitChecker cursorHitChecker, Func<Items.Equip.IEquip> getIEquip, 
            Func<ChildGridCubeMono> getChildGridCube, Map.GridManager gridManager, Func<Vector2Int> getCurrentChildAddress)
        {
            var neighbourGetter = new NeighbourGetter(gridManager, getCurrentChildAddress);
            // The preview object is passed as a lambda, so later replacements are seen, while
            // cubeInstance is read once here. The map-object lambda looks up whatever sits at the
            // child address current at call time.
            new PreviewPrefabViewOperator(cursorHitChecker, () => previewInstance, PutPreviewUpdater.Instance, cubeInstance, getChildGridCube, getIEquip,
                () =>
                {
                    var currentAddress = getCurrentChildAddress();
                    return gridManager.GetMapObjectDictionary().GetMapObject(currentAddress);
                }, _putDirection, neighbourGetter);
            new PreviewCubeMoveOperator(PutPreviewUpdater.Instance, () => previewInstance, cubeInstance);
            new NeighbourCubeOverrideOperator(_putDirection
                , () =>
                    {
                        // The override gets FamType.None when the cursor is over no grid or the
                        // held equip is not a summon catalyst; otherwise it gets the fam type that
                        // catalyst places.
                        if (PreviewTargetResolver.GetCurrentGrid(cursorHitChecker) == null)
                            return FamType.None;
                        if (getIEquip.Invoke() is SummonCatalystEquip summonCatalystEquip) return summonCatalystEquip.GetFamType();
                        return FamType.None;
                    }
                , neighbourGetter);
        }
        
        public GameObject CreateFamPreview(GameObject previewPrefab, FamType famType)
        {
            return _putPreviewCreator.CreateFamPreview(previewPrefab, famType);
        }

        public GameObject CreatePreviewInstance(GameObject previewPrefab)
        {
            return _putPreviewCreator.CreatePreviewInstance(previewPrefab);
        }

        /// <summary>
        /// 설치 프리뷰를 활성화하고, 활성화 상태일 때만 회전 입력을 구독합니다.
        /// </summary>
        /// <param name="isActive">true면 프리뷰를 켜고 회전 입력을 등록해 방향키 이벤트를 수신, false면 프리뷰를 끄고 회전 입력 등록을 해제합니다.</param>
        public void ActivatePreview(bool isActive)
        {
            // Unity's null check also returns here after the preview object has been destroyed.
            if (!previewInstance) return;
            previewInstance.SetActive(isActive);
        if (_isSetPutDirection)
            {
                if (isActive)
                    _putPreviewInput.SubscribeRotation();
                else
                    _putPreviewInput.UnsubscribeRotation();
            }
        }
        
        /// <summary>
        /// 설치 방향을 설정하고 회전 입력 객체를 생성하며 방향 설정 완료 상태를 표시합니다.
        /// </summary>
        /// <param name="putDirection">프리뷰에서 사용할 설치 방향 계산 객체</param>
        public void SetPutDirection(PutDirection putDirection)
        {
            _putDirection = putDirection;
            _putPreviewInput = new PutPreviewInput(this);
            _isSetPutDirection = true;
        }
        void OnDestroy()
        {
            // Both fields may still be null if the component is destroyed before SetPutDirection
            // or InitializeAsync ran.
            _putPreviewInput?.UnsubscribeRotation();
            _putPreviewCreator?.Dispose();
        }
    }
}
