/*
 * Moves the player on the ground plane and keeps its surroundings up to date. Each Move* method
 * scales speed by Time.deltaTime and asks the PlayerPositionChecker singleton whether the end
 * point can be entered. It then shifts the transform and runs OnMove, which clears fog, finds
 * objects in nearby grid cells and refreshes the harvestable summary only when the parent grid
 * under the player changes. Once the game timer has started, Update runs at most every 0.1 s and
 * performs a range-7 grid search. The checker reference is resolved lazily from its singleton
 * wherever it is first needed.
 */
using System.Collections.Generic;
using Map;
using Map.Directions;
using Map.Fog;
using Utility;
using UnityEngine;

namespace Player
{
    public class PlayerMover : MonoBehaviour
    {
        //インスタンス
        public static PlayerMover Instance { get; private set; }


        //参照
        private PlayerPositionChecker _playerPositionChecker;
        [SerializeField] FogClearer _fogClearer;
        //更新制御

        private ParentGrid _currentParentGrid;
        private List<ChildGrid> _searchedChildGrids;

        //制御
        private const float Interval = 0.1F; // 経過条件
        /// <summary>
        /// Starts at negative infinity, so no earlier run is on record the first time the interval
        /// is checked.
        /// </summary>
        private float _lastExecutionTime = float.NegativeInfinity;

        //初期化
        public void Initialize()
        {
            // Instance is set only here, so it stays null until some caller runs Initialize. A
            // second mover that initializes destroys its own GameObject.
            if (!Instance)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Scales one axis of a diagonal step so the combined speed matches a straight move. Speed
        /// 10 gives about 7.07 per axis, and 7.07² + 7.07² ≈ 100.
        /// </summary>
        public float NormalizeDiagonalMove(float speed) => System.Convert.ToSingle(speed * 1 / Mathf.Sqrt(2));

        private bool CanMove()
        {
            return !GameState.ZALRALIATimeScale.IsPausing();
        }

        private void Move(Direction4 dir, float speed)
        {
            if (!CanMove())
            {
                return;
            }

            // Example: speed 5 at deltaTime 0.02 gives 0.1 units. West picks transform.right with
            // sign −1, so the step is −0.1 along the object's right axis, while North and South
            // always use world forward.
            var distance = speed * Time.deltaTime;
            var disNormalized = dir is Direction4.East or Direction4.North ? 1 : -1;
            var vec3 = (dir is Direction4.East or Direction4.West ? transform.right : Vector3.forward) *
                       (distance * disNormalized);

            // The whole step is refused if its end point cannot be entered; the player does not
            // slide along a blocked edge.
            if (!CanEnter(transform.position + vec3)) return;

            transform.position += vec3;
            // CanEnter has just resolved _playerPositionChecker, which OnMove uses without a null
            // check of its own.
            OnMove(transform.position);
        }
        void Update()
        {
            if (!GameState.GameStateManager.Instance || !GameState.GameStateManager.Instance.HasTimerStarted) return;
            if (!IntervalUtil.IsReady(ref _lastExecutionTime, Interval)) return;
            if (PlayerPositionChecker.Instance == null) return;
            // Update returns above when no checker exists, so this cached reference is non-null
            // for the searches below.
            if (_playerPositionChecker == null) _playerPositionChecker = PlayerPositionChecker.Instance;

            //ポーズ中
            if (GameState.ZALRALIATimeScale.IsPausing())
            {
                MuteAllMapObjectSounds(transform.position);
                return;
            }

            RefreshMapObjectSoundVolumeInternal(transform.position);
        }
        //参照
        public void OnMove(Vector3 newPosition)
        {
            _fogClearer.ClearFog(false, 2F);

            // Evaluates to 4 cells.
            var searchRange = Mathf.FloorToInt(2F) + 2;
            _searchedChildGrids = _playerPositionChecker.SearchSquareRange(newPosition, searchRange);

            _playerPositionChecker.FindNearbyObject(newPosition, _searchedChildGrids);

            var newParentGrid = GetOnPlayerParentGrid();

            // The comparison is by reference. Fog clearing and the nearby-object search above run
            // on every step; the summary refresh below runs only on entering a different parent
            // grid.
            if (_currentParentGrid == newParentGrid) return;

            _currentParentGrid = newParentGrid;

            _playerPositionChecker.RefreshHarvestableSummary(newPosition);
        }

        //オブジェクトの音声オン
        private void RefreshMapObjectSoundVolumeInternal(Vector3 playerPosition)
        {
            var searchRange = 7;
            _searchedChildGrids = _playerPositionChecker.SearchSquareRange(playerPosition, searchRange);
        }

        //全てのオブジェクトの音声オフ
        private void MuteAllMapObjectSounds(Vector3 playerPosition)
        {
            var searchRange = 7;
            _searchedChildGrids = _playerPositionChecker.SearchSquareRange(playerPosition, searchRange);
        }

        public void MoveEast(float speed) => Move(Direction4.East, speed);

        public void MoveWest(float speed) => Move(Direction4.West, speed);

        public void MoveNorth(float speed) => Move(Direction4.North, speed);

        public void MoveSouth(float speed) => Move(Direction4.South, speed);

        private bool CanEnter(Vector3 position)
        {
            // Movement is refused until the position checker exists. Its reference is resolved
            // lazily because nothing assigns it up front.
            if (PlayerPositionChecker.Instance == null) return false;
            if (_playerPositionChecker == null) _playerPositionChecker = PlayerPositionChecker.Instance;
            return _playerPositionChecker.CanEnter(position);
        }
        public ParentGrid GetOnPlayerParentGrid()
        {
            if (PlayerPositionChecker.Instance == null) return null;
            if (_playerPositionChecker == null) _playerPositionChecker = PlayerPositionChecker.Instance;
            return _playerPositionChecker.GetOnPlayerParentGrid(transform.position);
        }
    }
}
