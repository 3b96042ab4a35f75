/*
 * Snaps the placement preview to the grid cell under the cursor. For summon catalysts it also
 * turns the placing direction toward a connectable neighbour by setting a temporary override on
 * PutDirection. The shared PutPreviewUpdater calls UpdatePreview each frame at order 100, and
 * SynchronizeDirectionBeforePlacement runs the same direction step on demand. A direction is
 * sought first with the prioritized rules of PutDirectionSnapPolicy, then with a fallback IO type
 * chosen per equip type. _currentGrid caches the last evaluated cell so the search and snap sound
 * happen once per cell, and UnSnap clears both cache and override.
 */
using System;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Input.PlayerAction;
using Items.Equip;
using Items.Equip.EditIfEquipsAdd.Equips;
using Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts;
using Map;
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.IOPort;
using Map.MapObjects.Mono;
using Map.MapObjects.PureClass;
using Sounds;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class PutPreviewSnapper : IPutPreviewUpdatable
    {
        readonly Func<IEquip> _getIEquip;
        readonly Func<GameObject> _getPreviewInstance;
        readonly CursorHitChecker _cursorHitChecker;
        readonly GridManager _gridManager;
        readonly PutPreviewManager _putPreviewManager;
        /// <summary>
        /// Cell the current direction was last computed for, where null means the next call
        /// recomputes. The search helpers read their centre address from it.
        /// </summary>
        ChildGrid _currentGrid;

        public void InvalidateTarget()
        {
            // Also drops the cached cell, so the next update recomputes even over the same cell.
            UnSnap(_putPreviewManager?.PutDirection);
        }
        
        public void UpdatePreview()
        {
            var putDirection = _putPreviewManager?.PutDirection;
            var previewInstance = _getPreviewInstance.Invoke();
            var gridSnapTo = _gridManager
                ? PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker)
                : null;

            // With no preview or no cell under the cursor, the preview is hidden and any snap is
            // dropped. A missing grid manager counts as no cell.
            if (!previewInstance || gridSnapTo == null)
            {
                if (previewInstance)
                    _putPreviewManager.ActivatePreview(false);
                UnSnap(putDirection);
                return;
            }

            var currentEquip = _getIEquip.Invoke();
            if (currentEquip == null || putDirection == null)
            {
                UnSnap(putDirection);
                return;
            }

            // Only equips that create a put preview are moved onto the cell position; the
            // direction step below does not depend on this.
            if (currentEquip is ICreatePutPreview)
                SnapPositionToGrid(gridSnapTo);
            
            // An inactive preview or a held snap-suppress modifier keeps the player's own
            // direction by clearing the override.
            if (!previewInstance.activeInHierarchy || IsSuppressSnapPressed())
            {
                UnSnap(putDirection);
                return;
            }

            SnapDirectionToConnectable(putDirection, currentEquip, gridSnapTo);
        }
        
        /// <summary>
        /// 설치 버튼을 누르는 순간 TryGetFacingDirection / TryFinalizeSnapDirectionForPlacement에 사용할 임시 오버라이드를 확정합니다.
        /// LateUpdate 의존 없이 최신 타겟·방향·스냅 방향을 바로 동기화합니다.
        /// </summary>
        public void SynchronizeDirectionBeforePlacement()
        {
            var putDirection = _putPreviewManager?.PutDirection;
            var gridSnapTo = _gridManager
                ? PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker)
                : null;
            var currentEquip = _getIEquip.Invoke();

            // Unlike UpdatePreview, this does not require an active preview object, so the
            // override is settled whether or not the preview is shown.
            if (gridSnapTo == null || putDirection == null || currentEquip == null || IsSuppressSnapPressed())
            {
                UnSnap(putDirection);
                return;
            }

            SnapDirectionToConnectable(putDirection, currentEquip, gridSnapTo);
        }

        public PutPreviewSnapper(PutPreviewManager putPreviewManager, Func<GameObject> getPreviewInstance, Func<IEquip> getIEquip
            ,CursorHitChecker cursorHitChecker, GridManager gridManager, PutPreviewUpdater putPreviewUpdater)
        {
            _putPreviewManager = putPreviewManager;
            _getPreviewInstance = getPreviewInstance;
            _getIEquip = getIEquip;
            _gridManager = gridManager;
            _cursorHitChecker = cursorHitChecker;
            // Order 100 runs this before updatables with larger keys, such as the tile mask at
            // 150.
            putPreviewUpdater.AddUpdatable(100, this);
            // Reads the cube from the manager at once, so the manager must already be initialized.
            // With no cell under the cursor, the address falls back to (int.MaxValue,
            // int.MaxValue).
            putPreviewManager.CreateCubeOperators(cursorHitChecker, _getIEquip, () => PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker)?.cubeMono, gridManager, 
                () => PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker)?.GlobalAddress ?? new Vector2Int(int.MaxValue, int.MaxValue));
        }

        void SnapPositionToGrid(ChildGrid gridSnapTo)
        {
            if (!_getPreviewInstance.Invoke() || gridSnapTo == null) return;
            _getPreviewInstance.Invoke().transform.position = gridSnapTo.WorldPosition;
        }

        void SnapDirectionToConnectable(PutDirection putDirection, IEquip equip, ChildGrid gridSnapTo)
        {
            // Skips the search while the cursor stays on the same cell, so the override and snap
            // sound are set once per cell. A failed search clears the cache through UnSnap and is
            // retried on the next call.
            if (_currentGrid == gridSnapTo) return;
            // Must be assigned before the searches below, which take their centre address from
            // _currentGrid.
            _currentGrid = gridSnapTo;

            // Only summon catalysts whose fam type has boot parameters can snap, since the placing
            // IOPattern comes from those parameters.
            if (gridSnapTo == null || putDirection == null ||
                equip is not SummonCatalystEquip summonCatalystEquip ||
                FamMaster.Instance == null ||
                !FamMaster.Instance.ParamsOnBoot.TryGetValue(summonCatalystEquip.GetFamType(), out var placingFamParams))
            {
                UnSnap(putDirection);
                return;
            }

            // The side of the cell nearest the ground hit point; both searches test neighbours
            // starting from this side.
            var direction4 = gridSnapTo.GetNearbyDirection(_cursorHitChecker.HitGroundPosition);
            var mapObjectDictionary = _gridManager.GetMapObjectDictionary();
            var placingFamIsCraftable = PutDirectionSnapPolicy.IsCraftableFamType(summonCatalystEquip.GetFamType());
            // The fallback runs only when no prioritized rule fits. The rule search is given the
            // base direction of PutDirection as its preferred facing.
            if (TryFindPreferredSnapDirection(placingFamIsCraftable, placingFamParams.IOPattern,
                    putDirection.GetBaseDirection(), direction4, mapObjectDictionary, out var snapDirection) ||
                TryFindFallbackSnapDirection(equip, placingFamIsCraftable, placingFamParams.IOPattern, direction4,
                    mapObjectDictionary, out snapDirection))
            {
                putDirection.SetTemporaryOverride(snapDirection);
                UISoundPlayer.Instance?.PlaySnapSE(true);
                return;
            }

            UnSnap(putDirection);
        }

        /// <summary>
        /// 설치 중인 대상의 IOPattern과 인접 대상의 IO 분류를 결합해 스냅 방향을 찾고,
        /// 찾지 못하면 장치 종류별 폴백·동일 장르 예외를 적용한 스냅 탐색으로 넘어갑니다.
        /// </summary>
        bool TryFindPreferredSnapDirection(bool placingFamIsCraftable, IOPattern placingIoPattern, Direction4 baseFacingDirection,
            Direction4 nearbyDirection, MapObjectDictionary mapObjectDictionary, out Direction4 snapDirection)
        {
            snapDirection = Direction4.Invalid;

            var bestPriority = int.MaxValue;
            // Neighbours are visited starting at the side nearest the cursor, rotated one step per
            // pass, so on equal priority the earliest side wins.
            for (var i = 0; i < 4; i++)
            {
                var testDir = DirectionCalc.Rotate(nearbyDirection, i);
                var convertedV2 = DirectionCalc.DIRECTION4_VECTOR2_INT[testDir];
                var neighbourAddress = _currentGrid.GlobalAddress + convertedV2;
                if (!mapObjectDictionary.ConnectableDic.TryGetValue(neighbourAddress, out var neighbourObject))
                    continue;
                // Neighbours of the same fam type never take part in rule-based snapping.
                if (IsSameFamTypeAsPreviewEquip(neighbourObject))
                    continue;

                foreach (var rule in PutDirectionSnapPolicy.PrioritizedRules)
                {
                    var priority = PutDirectionSnapPolicy.GetPriority(rule);
                    // A lower number is a higher priority, and rules no better than the best so
                    // far are skipped. For example, a priority 2 match on the first side is
                    // replaced by a priority 1 match on the second, and a later priority 1 match
                    // on the third is ignored.
                    if (priority >= bestPriority)
                        continue;
                    if (!PutDirectionSnapPolicy.IsObjectPairMatch(rule, placingFamIsCraftable, neighbourObject))
                        continue;

                    var placingIoType = PutDirectionSnapPolicy.GetPlacingIoType(rule);
                    // testDir points from the placing cell to the neighbour, because the neighbour
                    // address is the cell address plus the vector of testDir.
                    if (!neighbourObject.CanConnect(testDir, placingIoType))
                        continue;
                    if (!PutDirectionSnapPolicy.TryGetSnapFacingDirection(rule, placingIoPattern, testDir, baseFacingDirection, out var candidate))
                        continue;

                    bestPriority = priority;
                    snapDirection = candidate;
                }
            }

            // The sentinel stays int.MaxValue only when no rule matched any neighbour.
            return bestPriority != int.MaxValue;
        }

        /// <summary>
        /// 장치 종류별 폴백 규칙으로 스냅 방향을 찾고, 동일 장르 인접은 예외적으로 건너뜁니다.
        /// </summary>
        bool TryFindFallbackSnapDirection(IEquip equip, bool placingFamIsCraftable, IOPattern placingIoPattern,
            Direction4 nearbyDirection, MapObjectDictionary mapObjectDictionary, out Direction4 snapDirection)
        {
            snapDirection = Direction4.Invalid;

            // Equip types without fallback settings end the search here.
            if (!TryGetFallbackSnapSettings(equip, placingFamIsCraftable, out var placingIoType, out var skipSameFamType))
                return false;

            for (var i = 0; i < 4; i++)
            {
                var testDir = DirectionCalc.Rotate(nearbyDirection, i);
                var convertedV2 = DirectionCalc.DIRECTION4_VECTOR2_INT[testDir];
                var neighbourAddress = _currentGrid.GlobalAddress + convertedV2;
                if (!mapObjectDictionary.ConnectableDic.TryGetValue(neighbourAddress, out var neighbourObject))
                    continue;
                if (skipSameFamType && IsSameFamTypeAsPreviewEquip(neighbourObject))
                    continue;
                // Unlike the rule search, the first neighbour that resolves wins. The direction
                // toward it is also passed as the preferred facing.
                if (TryResolveSnapDirection(neighbourObject, placingIoPattern, testDir, placingIoType, testDir, out snapDirection))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 인접 장치 종류와 배치 IOPattern으로 스냅할 방향·IO 종류를 결정합니다.
        /// </summary>
        static bool TryResolveSnapDirection(ConnectableObject neighbourObject, IOPattern placingIoPattern,
            Direction4 directionToNeighbour, IOType placingIoType, Direction4 preferredFacingDirection, out Direction4 snapDirection,
            bool allowAlternativeFacingDirections = true)
        {
            snapDirection = Direction4.Invalid;
            // IOType.None means there is no fallback type, and it never connects.
            if (placingIoType == IOType.None)
                return false;
            if (!neighbourObject.CanConnect(directionToNeighbour, placingIoType))
                return false;
            return PutDirectionSnapPolicy.TryGetFacingDirection(placingIoPattern, directionToNeighbour, placingIoType,
                preferredFacingDirection, out snapDirection, allowAlternativeFacingDirections);
        }

        /// <summary>Policy에 대응하는 규칙이 없는 장치 종류에 대해서만 폴백 IOType과 동일 장르 예외를 제공합니다.</summary>
        static bool TryGetFallbackSnapSettings(IEquip equip, bool placingFamIsCraftable, out IOType placingIoType,
            out bool skipSameFamType)
        {
            // Same-fam-type neighbours are skipped unless a splitter is being placed.
            skipSameFamType = true;
            if (equip is WorkerCatalystEquip or FarmerCatalystEquip)
            {
                placingIoType = IOType.HarvestableInput;
                return true;
            }

            if (equip is TransporterCatalystEquip)
            {
                placingIoType = IOType.Input;
                return true;
            }

            if (equip is SplitterCatalystEquip or Splitter2CatalystEquip)
            {
                placingIoType = IOType.Input;
                skipSameFamType = false;
                return true;
            }

            // Checked after the explicit equip types, so the craftable flag applies only when none
            // of them matched. Any other equip gets IOType.None and no fallback.
            if (equip is TransporterExitCatalystEquip || placingFamIsCraftable)
            {
                placingIoType = IOType.Output;
                return true;
            }

            placingIoType = IOType.None;
            return false;
        }

        /// <summary>인접 객체가 설치 예정 장치와 동일한 장르(FamType)인지 확인합니다.</summary>
        bool IsSameFamTypeAsPreviewEquip(ConnectableObject neighbourObj)
        {
            // Non-fam neighbours, and equips other than summon catalysts, never count as the same
            // fam type.
            if (neighbourObj is not FamObject neighbourFam) return false;
            if (_getIEquip.Invoke() is not SummonCatalystEquip summonCatalystEquip) return false;
            return neighbourFam.GetFamType() == summonCatalystEquip.GetFamType();
        }

        static bool IsSuppressSnapPressed()
        {
            return PlacementModifierInput.IsSnapSuppressed();
        }

        void UnSnap(PutDirection putDirection)
        {
            // Clearing the cache forces the next direction step to search again even over the same
            // cell.
            _currentGrid = null;
            putDirection?.ClearTemporaryOverride();
        }
    }
}
