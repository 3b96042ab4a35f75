/*
 * Picks which road mesh a child grid cell shows, and turns it, from the cell's four connection
 * flags. The connection, object-kind and main-direction setters update state and then call
 * SetCube. SetCube hides every mesh and resets rotation. Only in Factory mode does it then match
 * the connected ports, plus the fixed port, to a base shape by trying quarter-turn rotations.
 * OverrideView previews one extra connection on a copy of ConnectionArray until CancelOverride
 * redraws from the real array. The pillar shows only together with a conveyor shape.
 */
using System.Collections.Generic;
using System.Linq;
using Map.Biome;
using Map.Directions;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public class ChildGridCubeMono : MonoBehaviour
    {
        /// <summary>
        /// Undefined lasts only until Awake sets None. Factory enables the road shapes, Fam leaves
        /// every mesh hidden, and any other value shows the plain cube.
        /// </summary>
        public enum CubeSetObj
        {
            Undefined = -1,
            None,
            Factory,
            Fam
        }

        [SerializeField] MeshRenderer _cube;
        [SerializeField] MeshRenderer _cross;
        [SerializeField] MeshRenderer _curve;
        [SerializeField] MeshRenderer _one;
        [SerializeField] MeshRenderer _straight;
        [SerializeField] MeshRenderer _tJunction;
        [SerializeField] MeshRenderer _hole;
        [SerializeField] MeshRenderer _pillar;

        HashSet<MeshRenderer> _allCubes;
        HashSet<MeshRenderer> _conveyorCubes;

        /// <summary>
        /// Indexed by (int)Direction4 over 0 to 3; true means a link on that side.
        /// </summary>
        public bool[] ConnectionArray { get; protected set; } = new bool[4];
        public const float ConveyorCubesHeightOffset = -0.1f;

        bool _isDestroying;
        bool _isOverriding;
        MeshRenderer _currentMesh;
        bool[] _overridingArray;
        Dictionary<ShapeKind, MeshRenderer> _shapePrefabs;
        CubeSetObj _setObject = CubeSetObj.Undefined;
        /// <summary>
        /// Ports added to the shape in Factory mode whatever ConnectionArray says; SetMainDirection
        /// keeps at most one.
        /// </summary>
        readonly HashSet<Direction4> _fixedPorts = new();

        public void EnableCurrent(bool isEnabled)
        {
            // With no current mesh the pillar is hidden. Otherwise the pillar follows isEnabled
            // only when a conveyor shape is showing, and is left untouched for the plain cube.
            if (!_currentMesh)
            {
                _pillar.enabled = false;
            }
            else if (_conveyorCubes.Contains(_currentMesh))
            {
                _pillar.enabled = isEnabled;
            }

            if (_currentMesh)
            {
                _currentMesh.enabled = isEnabled;
            }
        }

        public void CancelOverride()
        {
            if (!_isOverriding)
            {
                return;
            }

            // Redraws from the stored connections, dropping the preview port added by
            // OverrideView.
            SetCube(ConnectionArray);
            _isOverriding = false;
        }

        public void OverrideView(Direction4 connectFrom)
        {
            // A second override is ignored until CancelOverride, so only one preview port is shown
            // at a time.
            if (_isOverriding)
            {
                return;
            }

            _isOverriding = true;
            Direction4 opposite = connectFrom.GetOpposite();

            // Cloned so the preview never writes into ConnectionArray; a later SetConnection still
            // redraws from ConnectionArray even while overriding.
            _overridingArray = (bool[])ConnectionArray.Clone();
            _overridingArray[(int)opposite] = true;

            SetCube(_overridingArray);
        }

        /// <summary>
        /// Finds how many quarter turns map basePorts onto targetPorts, which must be sorted by int
        /// value. Example: base {1,3} and target {0,2}: i=0 gives {1,3}, and i=1 gives {2,0},
        /// sorted to {0,2}, so steps is 1 and SetCube turns the cell 90°. It fails with steps 0
        /// when no rotation matches or the counts differ.
        /// </summary>
        static bool TryGetRotationSteps(Direction4[] basePorts, Direction4[] targetPorts, out int steps)
        {
            for (int i = 0; i < 4; i++)
            {
                Direction4[] rotated = basePorts
                    .Select(d => (Direction4)(((int)d + i) % 4))
                    .OrderBy(d => (int)d)
                    .ToArray();

                if (rotated.SequenceEqual(targetPorts))
                {
                    steps = i;
                    return true;
                }
            }

            steps = 0;
            return false;
        }

        void HideAll()
        {
            foreach (MeshRenderer cube in _allCubes)
            {
                cube.enabled = false;
            }
        }

        void OnDestroy()
        {
            _isDestroying = true;
        }

        void Awake()
        {
            _setObject = CubeSetObj.None;
            for (int i = 0; i < 4; i++)
            {
                ConnectionArray[i] = false;
            }

            _shapePrefabs = new Dictionary<ShapeKind, MeshRenderer>
            {
                { ShapeKind.One, _one },
                { ShapeKind.Curve, _curve },
                { ShapeKind.Straight, _straight },
                { ShapeKind.TJunction, _tJunction },
                { ShapeKind.Cross, _cross }
            };

            // _hole and _pillar are left out, so HideAll never touches them; the pillar is driven
            // only by EnableMesh and EnableCurrent.
            _allCubes = new HashSet<MeshRenderer> { _cube, _cross, _curve, _one, _straight, _tJunction };
            _conveyorCubes = new HashSet<MeshRenderer> { _cross, _curve, _one, _straight, _tJunction };

            // 길 오브젝트 높이 보정
            foreach (MeshRenderer conveyor in _conveyorCubes)
            {
                Transform transform = conveyor.transform;
                Vector3 localPosition = transform.localPosition;
                transform.localPosition = new Vector3(localPosition.x, localPosition.y + ConveyorCubesHeightOffset,
                    localPosition.z);
            }

            HideAll();
            _cube.enabled = true;
            _currentMesh = _cube;
        }

        public void SetBiome(BiomeType biomeType)
        {
            if (_cube.TryGetComponent(out BiomeMaterialSelector materialSelector))
            {
                materialSelector.SelectMaterial(biomeType);
            }
        }

        public void SetHoleAndKill()
        {
            // Guards against calls on a component Unity has already destroyed.
            if (!this)
            {
                return;
            }

            HideAll();
            // Only this component is destroyed, not the GameObject, so its meshes remain but stay
            // hidden.
            Destroy(this);
        }

        public void SetObject(CubeSetObj value)
        {
            if (!this)
            {
                return;
            }

            // The same value causes no redraw, which also makes SetObject(None) right after Awake
            // a no-op.
            if (value == _setObject)
            {
                return;
            }

            _setObject = value;
            SetCube(ConnectionArray);
        }

        public void SetConnection(Direction4 d, bool connected)
        {
            if (_isDestroying || !this)
            {
                return;
            }

            ConnectionArray[(int)d] = connected;
            SetCube(ConnectionArray);
        }

        public void SetMainDirection(Direction4 dir)
        {
            // Only one fixed port is kept: the side opposite dir. It changes the shape only in
            // Factory mode.
            _fixedPorts.Clear();
            _fixedPorts.Add(dir.GetOpposite());
            SetCube(ConnectionArray);
        }

        void EnableMesh(MeshRenderer mesh)
        {
            // The pillar goes with conveyor shapes only, so picking the plain cube hides it.
            _pillar.enabled = _conveyorCubes.Contains(mesh);
            mesh.enabled = true;
            _currentMesh = mesh;
        }

        void SetCube(bool[] connectionArray)
        {
            // While inactive or disabled nothing is redrawn; state set by callers still applies at
            // the next SetCube.
            if (!this || !_cube || !isActiveAndEnabled)
            {
                return;
            }

            HideAll();
            // Rotation is reset before every redraw so a stale turn never carries over to the new
            // shape.
            transform.localRotation = Quaternion.identity;
            _currentMesh = null;

            if (_setObject == CubeSetObj.Factory)
            {
                // Fixed ports and live connections are merged in a set, so a side present in both
                // counts once. Example: fixed {2} plus connections {0,2} gives sorted {0,2}, n =
                // 2.
                HashSet<Direction4> finalConn = new(_fixedPorts);
                for (int i = 0; i < 4; i++)
                {
                    if (connectionArray[i])
                    {
                        finalConn.Add((Direction4)i);
                    }
                }

                Direction4[] sortedConn = finalConn.OrderBy(d => (int)d).ToArray();
                int n = sortedConn.Length;

                // No ports shows the plain cube and all four show the cross; neither needs a
                // rotation.
                if (n == 0)
                {
                    EnableMesh(_cube);
                    return;
                }

                if (n == 4)
                {
                    EnableMesh(_cross);
                    return;
                }

                // The first entry whose base ports can be rotated onto sortedConn wins; its
                // quarter turns become a Y rotation of this transform.
                foreach (KeyValuePair<ShapeKind, Direction4[]> kvp in K_BASE_PORTS)
                {
                    if (!TryGetRotationSteps(kvp.Value, sortedConn, out int steps))
                    {
                        continue;
                    }

                    EnableMesh(_shapePrefabs[kvp.Key]);
                    transform.localRotation = Quaternion.Euler(0, steps * 90f, 0);
                    return;
                }

                EnableMesh(_cube);
            }
            else if (_setObject == CubeSetObj.Fam)
            {
                // Fam mode keeps everything hidden and leaves _currentMesh null.
                return;
            }
            else
            {
                EnableMesh(_cube);
            }
        }

        /// <summary>
        /// Base port layout of each shape before rotation. Cross has no entry because four ports
        /// are handled before the search.
        /// </summary>
        static readonly Dictionary<ShapeKind, Direction4[]> K_BASE_PORTS = new()
        {
            { ShapeKind.One, new[] { Direction4.North } },
            { ShapeKind.Curve, new[] { Direction4.West, Direction4.North } },
            { ShapeKind.Straight, new[] { Direction4.West, Direction4.East } },
            { ShapeKind.TJunction, new[] { Direction4.West, Direction4.North, Direction4.East } }
        };

        enum ShapeKind
        {
            None = -1,
            One,
            Curve,
            Straight,
            TJunction,
            Cross
        }
    }
}
