/*
 * Drives the placement preview for summon catalyst equipment on each update, registered with 201.
 * This happens when the cursor hits a child grid, a preview object exists, and the target cell is
 * empty or replaceable. It then tints the preview by whether placement is allowed and colours the
 * IO arrows by whether each neighbour can connect. It also shows the preview cube with the cell's
 * connections while the ChildCubeViewOperator it creates hides the real child cube. Otherwise the
 * preview cube is disabled and the child cube no longer hidden.
 */
using Fams;
using Items.Equip;
using Items.Equip.EditIfEquipsAdd.Equips;
using Input.PlayerAction;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class PreviewPrefabViewOperator : IPutPreviewUpdatable
    {
        private readonly CursorHitChecker _cursorHitChecker;
        private readonly System.Func<GameObject?> _getPreviewObject;
        private readonly PutDirection _putDirection;
        private readonly ChildCubeViewOperator _childCubeViewOperator;
        private readonly PreviewCubeMono _previewCubeInstance;
        private readonly System.Func<ChildGridCubeMono> _getChildCube;
        private readonly System.Func<IEquip> _getEquip;
        private readonly System.Func<MapObject> _getMapObject;
        private readonly NeighbourGetter _neighbourGetter;

        public PreviewPrefabViewOperator(CursorHitChecker cursorHitChecker,System.Func<GameObject?> getPreviewObject, PutPreviewUpdater putPreviewUpdater, PreviewCubeMono previewCubeInstance,System.Func<ChildGridCubeMono> getChildCube,System.Func<IEquip> getEquip,System.Func<MapObject> getMapObject,PutDirection putDirection,NeighbourGetter neighbourGetter)
        {
            _cursorHitChecker = cursorHitChecker;
            _getPreviewObject = getPreviewObject;
            _previewCubeInstance = previewCubeInstance;
            _getChildCube = getChildCube;
            _getEquip = getEquip;
            _getMapObject = getMapObject;
            _putDirection = putDirection;
            _neighbourGetter = neighbourGetter;
            // The child cube view operator is built here with the same updater, preview cube and
            // child cube getter, and lives only inside this operator.
            _childCubeViewOperator = new ChildCubeViewOperator(putPreviewUpdater, _previewCubeInstance, getChildCube);

            putPreviewUpdater.AddUpdatable(201, this);
        }
        public void UpdatePreview()
        {
            if (!_previewCubeInstance) return;
            var currentGrid = PreviewTargetResolver.GetCurrentGrid(_cursorHitChecker);
            if (null == currentGrid ||
                !_getPreviewObject() ||
                !WillContinueOperate()
                )
            {
                // Failure path: hide the preview cube and stop hiding the real child cube.
                _previewCubeInstance.EnableCurrent(false);
                _childCubeViewOperator.WillHideChildCube(false);
                return;
            }
            
            var childCube = _getChildCube();

            var equip = _getEquip();
            
            var dir = _putDirection.GetDirection();

            if (equip is SummonCatalystEquip summonEquip && childCube)
            {
                var mapObj = _getMapObject();
                // Placement is allowed when the cell is empty or the replacement policy accepts
                // the existing object, and IsOwnHitGrid also holds.
                bool canSet =
                    (mapObj == null ||
                        ConveyorReplacementPolicy.CanReplaceForPlacement(
                            summonEquip.GetFamType(),
                            mapObj,
                            PlacementModifierInput.IsSameTypeConveyorOverwriteAllowed()))
                    && _cursorHitChecker.IsOwnHitGrid();
                
                //ﾌﾟﾚﾋﾞｭｰの色
                if (_previewCubeInstance.TryGetComponent(out PortMaterialsMono materialChange))
                {
                    materialChange.ChangeMaterial(canSet);
                }
                if (_getPreviewObject().TryGetComponent(out PortMaterialsMonoArray materialChangeArray))
                {
                    materialChangeArray.ChangeMaterial(canSet);
                }


                if (_getPreviewObject().TryGetComponent(out IChangeColor changeColor)) {
                    // Blue marks an allowed placement, red a blocked one.
                    var color = (canSet) ? Color.blue : Color.red;
                    changeColor.SetColor(color);
                }
                // An arrow gets the true colour only when the neighbour in that direction is a
                // ConnectableObject. That neighbour must also accept the port type this fam's IO
                // pattern gives on that side for the current direction. Empty slots and other
                // objects get the false colour.
                if (_getPreviewObject().TryGetComponent(out InOutArrowMono inOutArrow)) {
                    var ioPattern = summonEquip.summonStrategyDistributor.ioPattern;
                    var checkObjs = _neighbourGetter.GetNeighbours();

                    var ioPorts = IOMappingDistributor.GetIOPorts(ioPattern, dir);
                    for (int i = 0; i < 4;i++) {
                        var isCoonect = false;
                        var searchTo = (Direction4)i;
                        if (checkObjs[i] is ConnectableObject connectable) {
                            isCoonect = connectable.CanConnect(searchTo, ioPorts[searchTo]);
                        }
                        
                        if (isCoonect) {
                            inOutArrow.SetTrueColor(searchTo);
                        } else {
                            inOutArrow.SetFalseColor(searchTo);
                        }
                    }

                }


                ChildGridCubeMono.CubeSetObj setObj;
                // Conveyor fam types show the cube in its Factory form, all other fam types in its
                // Fam form.
                if (FamTypes.CONVEYOR_FAM_TYPES.Contains(summonEquip.GetFamType()))
                    setObj = ChildGridCubeMono.CubeSetObj.Factory;
                else
                    setObj = ChildGridCubeMono.CubeSetObj.Fam;

                // The clone leaves the child cube's own ConnectionArray untouched while neighbours
                // that output toward this cell are added, e.g. connections
                // [true,false,false,false] with out-ports [false,true,false,false] show as
                // [true,true,false,false].
                var valuesToShow = (bool[])childCube.ConnectionArray.Clone();
                var isOutPorts = _neighbourGetter.AreOutPortFrom4Dir();
                for (int i = 0; i < valuesToShow.Length; i++)
                {
                    if (isOutPorts[i])
                        valuesToShow[i] = true;
                }
                
                _previewCubeInstance.OverrideView(
                    valuesToShow,
                    _putDirection.GetDirection(),
                    setObj
                );
                _childCubeViewOperator.WillHideChildCube(true);
            }
            else
                _childCubeViewOperator.WillHideChildCube(false);
            _previewCubeInstance.EnableCurrent(true);
        }
        
        /// <summary>
        /// Allows the preview only for summon catalyst equipment on a cell that is empty or whose
        /// object the conveyor replacement policy accepts; the switch yields true only for null, so
        /// harvestables, fams and any other object block it.
        /// </summary>
        private bool WillContinueOperate()
        {
            if (_getEquip() is not SummonCatalystEquip equip)
                return false;
            var famType = equip.GetFamType();
            var mapObject = _getMapObject();
            return ConveyorReplacementPolicy.CanReplaceForPlacement(
                famType,
                mapObject,
                PlacementModifierInput.IsSameTypeConveyorOverwriteAllowed()) ||
                   mapObject switch
                   {
                       HarvestableObject => false,
                       FamObject => false,
                       null => true,
                       _ => false
                   } ;
        }
    }
}
