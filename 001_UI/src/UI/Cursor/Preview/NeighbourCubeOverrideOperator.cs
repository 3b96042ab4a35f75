/*
 * Highlights one neighbouring grid cube that the fam about to be placed would feed. Each preview
 * update undoes the previous override, then reads the current fam type and put direction. It then
 * overrides the view of the neighbour in the first direction whose IO port is an Output. It
 * registers itself with the shared preview updater under 204 when constructed.
 */
#nullable enable
using Fams;
using Fams.EditIfFamAdd;
using Input.PlayerAction;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class NeighbourCubeOverrideOperator : IPutPreviewUpdatable
    {
        // 読み取り専用
        private readonly PutDirection _putDirection;
        private readonly System.Func<FamType> _getCurrentFamType;
        
        // 更新
        private ChildGridCubeMono? _overridingCube;
        private readonly NeighbourGetter _neighbourGetter;

        public NeighbourCubeOverrideOperator(PutDirection putDirection, System.Func<FamType> getCurrentFamType,NeighbourGetter neighbourGetter)
        {
            _putDirection = putDirection;
            _getCurrentFamType = getCurrentFamType;
            _neighbourGetter = neighbourGetter;

            PutPreviewUpdater.Instance.AddUpdatable(204, this);
        }
        
        public void UpdatePreview()
        {
            // Undo the last override first, so a cube stops showing it once the fam type is None
            // or no output points at it any more.
            _overridingCube?.CancelOverride();

            var dir = _putDirection.GetDirection();
            var famType = _getCurrentFamType();
            if (famType == FamType.None) return;
            var ioPorts = PutPreviewCreator.FetchFamIOPorts(famType, dir);

            // Only the first Output direction is examined; if no cube lies there, the search ends
            // without trying later directions.
            for (int i = 0; i < 4; i++)
            {
                // Outputがあるとき
                if (ioPorts[(Direction4)i] != IOType.Output) continue;

                var searchTo = (Direction4)i;
                var cube = _neighbourGetter.GetCube(searchTo);
                if (!cube)
                    break;

                _overridingCube = cube;
                cube.OverrideView(searchTo);
                return;
            }
        }
    }
}
