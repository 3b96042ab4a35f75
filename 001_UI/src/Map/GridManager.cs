/*
 * Owns the map's 11 × 11 array of parent grids and the services built around it, and converts
 * between global, parent/child and world addresses. InitializeAsync runs the synchronous
 * Initialize, which adds the conveyor, work scheduler and conveyor overlay components, builds the
 * shared MapObjectDictionary and the MapObjectPlacer, resizes the fog volumes and allocates
 * ParentGrids. It then awaits the placer's own async setup. Parent grids are created later through
 * CreateParentGrid, and lookups go through GridManagerGetters with ParentGrids passed in, so they
 * depend on Initialize having allocated the array.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using GameState;
using Map.Biome;
using Map.FieldItem;
using Map.Effect;
using Map.GridManagerHelpers;
using Map.MapObjects.Mono.Fam;
using Map.Ownership;
using Map.PlacerHelpers;
using Map.Tilemaps;
using Pact.Pacts.WandPacts;
using Stats;
using Harvestable;
using System.Threading;
using UI;
using UI.Cursor.Preview;
using UI.LandPurchaseUI;
using UI.SelectableWindow.Managers;
using UnityEngine;
using UnityEngine.Serialization;
using VolumetricFogAndMist2;

namespace Map
{
    /// <summary>
    /// グリッド管理と配置・土地購入の窓口。
    /// 処理は MapObjectPlacer 等のマネージャに委譲する。
    /// </summary>
    [RequireComponent(typeof(TilemapManager))]
    public class GridManager : MonoBehaviour
    {
        /// <summary>
        /// Built from the TilemapManager in Initialize and shared with the IO connection manager,
        /// the harvest recorder and the placer; other classes reach it through
        /// GetMapObjectDictionary.
        /// </summary>
        private MapObjectDictionary _mapObjectDictionary;
        public ConveyorTransportManager ConveyorTransportManager { get; private set; }
        public FamWorkScheduler FamWorkScheduler { get; private set; }

        public MapObjectDictionary GetMapObjectDictionary()
            => _mapObjectDictionary; //他クラス用
        // ユニーク物の配置クラス
        public UniqueObjectPlacers UniqueObjectPlacers { get; private set; }

        [SerializeField] private PutPreviewManager _previewManager;

        public PutPreviewManager PutPreviewManager => _previewManager;

        [SerializeField] private CarryingRangeMono _transporterExitRangeView;
        
        //収穫の記録
        [SerializeField] private GlobalHarvestRecorder _globalHarvestRecorder;
        
        [SerializeField] private InventoryUIManager _invUIManager;
        
        //ハーベスタブルの概要を取得するクリエイター
        [FormerlySerializedAs("_harvestableSummaryCreator")] [SerializeField]
        private MapObjectSummaryCreator _mapObjectSummaryCreator;
        
        public GlobalHarvestRecorder GlobalHarvestRecorder => _globalHarvestRecorder;
        
        public MapObjectPlacer MapObjectPlacer { get; private set; }
        public WandSkillExecutor WandSkillExecutor { get; private set; }
        
	        //プレイヤーの所有している土地の法則に関する変数
	        private BiomeSelector _biomeSelector; //バイオーム選択フレームワーク
	
	        /////////////マップ作成用変数　///////////////
	        [SerializeField] private UnityEngine.Grid _tilemapGrid;

        public UnityEngine.Grid TilemapGrid => _tilemapGrid;
        /// <summary>
        /// Size arithmetic: 20 child cells of size 1 per side make one parent grid 20 units wide,
        /// and GridWidth is 5 × 2 + 1 = 11 parent grids per side.
        /// </summary>
        public const float ParentGridSize = 20;
        public const float ChildGridSize = 1;
        public const int ChildGridCountPerSide = 20;
        public const int GridCreateCountFromCenter = 5;
        public const int GridWidth = GridCreateCountFromCenter * 2 + 1;
        /// <summary>
        /// SetParentGrid adds this to a parent address to get the array index, so addresses -5 to 5
        /// map to indices 0 to 10; for example, (-5, 3) lands at [0, 8].
        /// </summary>
        public const int ParentGridsIndexOffset = 5;
        private GridManagerHelpers.GridCreator _gridCreator;
        // 親グリッドは11x11、インデックスは0~10
        public TilemapManager TilemapManager { get; private set; }

        [Header("未探索の土地を隠すFog")]
        [SerializeField] private VolumetricFog _unexploredFogVolume;
        /// <summary>
        /// Null when the unexplored fog volume is unassigned or destroyed, using Unity's object
        /// truth test.
        /// </summary>
        public MeshRenderer UnexploredFogRenderer => _unexploredFogVolume ? _unexploredFogVolume.meshRenderer : null;
        [Header("未購入の土地を暗くするFog")]
        [SerializeField] private VolumetricFog _gridOwnFogVolume;
        [Header("マップ端を隠すFog")]
        [SerializeField] private VolumetricFog _mapEdgeFogVolume;
        [Header("マップ底を隠すFog")]
        [SerializeField] private VolumetricFog _mapBottomFogVolume;
	        private PlayerPositionChecker _playerPositionChecker;
	
	        //プレイヤーの所有している土地の管理クラス　
	        public LandPurchaseManager LandPurchaseManager { get; private set; }
	
	        //バードアイビューの管理クラス
	        [SerializeField] private BirdsEyeCameraManagerMono _birdsEyeCameraManagerMono;

        public ParentGrid[,] ParentGrids { get; private set; }

        /// <summary>
        /// False when no bird's-eye camera manager is assigned; otherwise the manager's own answer
        /// is returned.
        /// </summary>
        public bool IsOnBirdsEyeView =>
            _birdsEyeCameraManagerMono && _birdsEyeCameraManagerMono.IsOnBirdsEyeView();

        private void Initialize(GameStateManager gameStateManager)
        {
            // Both required references are checked before any component is added, so a missing one
            // fails with nothing half built.
            if (!_previewManager) throw new System.NullReferenceException();
            if (!_transporterExitRangeView) throw new NullReferenceException(nameof(_transporterExitRangeView));
            // RequireComponent guarantees this component is present, and the dictionary below is
            // built from it.
            TilemapManager = GetComponent<TilemapManager>();
            ConveyorTransportManager = gameObject.AddComponent<ConveyorTransportManager>();
            // The position callback reads ParentGrids when it is called, not now, so it sees grids
            // created after this point.
            ConveyorTransportManager.Initialize(GetWorldPositionFromGlobalAddress);
            FamWorkScheduler = gameObject.AddComponent<FamWorkScheduler>();
            gameObject.AddComponent<ConveyorFlowOverlayController>().Initialize(ConveyorTransportManager);
            gameObject.AddComponent<ConveyorFlowHintController>().Initialize(ConveyorTransportManager);
            _mapObjectDictionary = new MapObjectDictionary(TilemapManager);
            new MapObjects.IOPort.IOConnectionManager(_mapObjectDictionary);
            _globalHarvestRecorder.Initialize(_mapObjectDictionary);
            _biomeSelector = new BiomeSelector(null);
            // The placer receives a liveness check that stays true only while this GridManager is
            // not destroyed, the game state manager exists and the game is not ending.
            MapObjectPlacer = new MapObjectPlacer(this, _mapObjectDictionary,
                _previewManager, _invUIManager, _transporterExitRangeView,
                () => this && gameStateManager && !gameStateManager.IsEndingGame());
            // Both are taken from the placer, so they must come after it is constructed.
            UniqueObjectPlacers = MapObjectPlacer.UniqueObjectPlacers;
            WandSkillExecutor = new WandSkillExecutor(MapObjectPlacer.ConverterWandSkill);
	
	            //フォグの大きさを調整する
	            var scale = _unexploredFogVolume.transform.localScale;
	            _unexploredFogVolume.transform.localScale = new Vector3(264, scale.y, 264);
	            var gridOwnFogVolumeScale = _gridOwnFogVolume.transform.localScale;
	            _gridOwnFogVolume.transform.localScale = new Vector3(264, gridOwnFogVolumeScale.y, 264);
	            var mapEdgeFogVolumeScale = _mapEdgeFogVolume.transform.localScale;
	            _mapEdgeFogVolume.transform.localScale = new Vector3(264, mapEdgeFogVolumeScale.y, 264);
	            var mapBottomFogVolumeScale = _mapBottomFogVolume.transform.localScale;
	            _mapBottomFogVolume.transform.localScale = new Vector3(264, mapBottomFogVolumeScale.y, 264);
	            
	            
	            var position = _tilemapGrid.transform.position;
	            // Half a parent grid, 20 / 2 = 10, so the tilemap grid moves to (-10, y, -10) with
	            // its height kept.
	            float val = ParentGridSize / 2;
	            _tilemapGrid.transform.position = new Vector3(-val,position.y,-val);
		
	            // Allocated with all 121 slots null; they are filled as parent grids are created.
	            ParentGrids = new ParentGrid[GridWidth, GridWidth]; //親グリッドを作る //[11,11]matrixを作る
	            _gridCreator = new GridCreator(ParentGridSize, ChildGridCountPerSide);
	            _calc = new GridAddressCalculator();
            LandPurchaseManager = new LandPurchaseManager(this);
            _playerPositionChecker = new PlayerPositionChecker(this, _mapObjectSummaryCreator);
            _birdsEyeCameraManagerMono?.Setup(this, gameStateManager);
        }
        
        

        /// <summary>
        /// ゲーム開始時に1回だけ呼ぶ。
        /// 初期化後に MapObjectPlacer の非同期初期化を ct 付きで待つ。
        /// </summary>
        public async UniTask InitializeAsync(CancellationToken ct, GameMode gameMode,
            GameStateManager gameStateManager)
        {
            // Checked before Initialize, so a token already cancelled leaves no components added.
            ct.ThrowIfCancellationRequested();

            Initialize(gameStateManager);
            // The placer's async setup gets the same token, so cancellation can stop it after the
            // synchronous part has already run.
            await MapObjectPlacer.InitializeAsync(ct, gameMode);
        }
        //ユーティリティ
        #region utility

        public ParentGrid GetParentGrid(Vector2Int parentGridAddress)
            => GridManagerGetters.GetParentGrid(parentGridAddress, ParentGrids);

        /// <summary>
        /// グローバルアドレスを親グリッドアドレスと子グリッドアドレスに分解して返す
        /// </summary>
        /// <param name="globalAddress">グローバルアドレス</param>
        /// <returns>親グリッドアドレスと子グリッドアドレスのタプル</returns>
        public static (Vector2Int parentGridAddress, Vector2Int childGridAddress) GetLocalAddress(
            Vector2Int globalAddress)
            => GridManagerGetters.GetLocalAddress(globalAddress);

        /// <summary>
        /// 親グリッドと子グリッドを結合してグローバルアドレスを返す
        /// </summary>
        /// <param name="parentGridAddress">親グリッドのアドレス</param>
        /// <param name="childGridAddress">子グリッドのアドレス</param>
        /// <returns>グローバルアドレス</returns>
        public static Vector2Int GetGlobalAddress(Vector2Int parentGridAddress, Vector2Int childGridAddress)
            => GridManagerGetters.GetGlobalAddress(parentGridAddress, childGridAddress);

        /// <summary>
        /// 配列の要素に値を代入する処理（範囲外は無視）
        /// </summary>
        /// <param name="parentGridAddress">親グリッドのアドレス</param>
        /// <param name="parentGrid">親グリッドの実体</param>
        public void SetParentGrid(Vector2Int parentGridAddress, ParentGrid parentGrid)
        {
            // Only index errors are swallowed; calling this before Initialize has allocated
            // ParentGrids raises a NullReferenceException instead.
            try
            {
                // オフセット加算後の座標から、要素の列と行を取得
                int column = parentGridAddress.x + ParentGridsIndexOffset;
                int row = parentGridAddress.y + ParentGridsIndexOffset;
                ParentGrids[column, row] = parentGrid;
            }
            catch (IndexOutOfRangeException)
            {
            }
        }

        /// <summary>
        /// 子グリッドを取ってくる処理
        /// 親グリッドアドレスと子グリッドアドレスを指定して、子グリッドを返す
        /// </summary>
        /// <param name="parentGridAddress">親グリッドのアドレス</param>
        /// <param name="childGridAddress">子グリッドのアドレス（範囲外なら親グリッドごと正規化される）</param>
        /// <returns>子グリッド</returns>
        public ChildGrid GetGridFromAddress(Vector2Int parentGridAddress, Vector2Int childGridAddress)
        {
            // ① childGridAddress の範囲に応じて parentGridAddress の調整と正規化を行う
            _calc.NormalizeChildGridAddress(ref parentGridAddress, ref childGridAddress, ChildGridCountPerSide);
            // ② 親グリッドを取得して子グリッドを返す
            return GetParentGrid(parentGridAddress)?.GetChildGrid(childGridAddress);
        }

        /// <summary>
        /// [グローバル]addressを渡して子グリッドを取得する
        /// </summary>
        /// <param name="globalAddress">グローバルアドレス</param>
        /// <returns>子グリッド</returns>
        public ChildGrid GetGridFromAddress(Vector2Int globalAddress)
        {
            // Splits the global address, then goes through the other overload so the same
            // normalization and null handling apply.
            var (parentGridAddress, childGridAddress) = GetLocalAddress(globalAddress);
            return GetGridFromAddress(parentGridAddress, childGridAddress);
        }

        /// <summary>
        /// Created in Initialize; both GetGridFromAddress overloads use it, so they need Initialize
        /// to have run.
        /// </summary>
        private GridAddressCalculator _calc;

        public Vector3 GetWorldPositionFromGlobalAddress(Vector2Int globalAddress)
        {
            // Used as the conveyor manager's position callback. Both lookups are dereferenced
            // directly, so the parent and child grid for the address must exist.
            var (parentGridAddress, childGridAddress) = GetLocalAddress(globalAddress);
            return GetParentGrid(parentGridAddress).GetChildGrid(childGridAddress).WorldPosition;
        }

        /// <summary>
        /// ワールド座標から、その座標を持つ親グリッドを返す
        /// </summary>
        /// <param name="worldPosition">ワールド座標</param>
        /// <returns>親グリッド</returns>
        public ParentGrid GetParentGridFromWorldPosition(Vector3 worldPosition)
            => GridManagerGetters.GetParentGridFromWorldPosition(worldPosition, ParentGrids);
        
        /// <summary>
        /// ワールド座標から、その座標を持つ子グリッドを返す
        /// </summary>
        /// <param name="worldPosition">ワールド座標</param>
        /// <returns>子グリッド</returns>
        public ChildGrid GetChildGridFromWorldPosition(Vector3 worldPosition)
            => GridManagerGetters.GetChildGridFromWorldPosition(worldPosition, ParentGrids);
        
        /// <summary>
        /// 指定した子グリッドから検索範囲内にある子グリッドのリストを返す
        /// </summary>
        /// <param name="centerChildGridGlobalAddress">中心とする子グリッドの絶対座標</param>
        /// <param name="searchRange">検索範囲（中心から何グリッド分離れているかを指定）</param>
        /// <returns>検索範囲内に存在する子グリッドのリスト</returns>
        public List<ChildGrid> GetChildGridsInRange(
            Vector2Int centerChildGridGlobalAddress,
            int searchRange)
            => GridManagerGetters.GetChildGridsInRange(centerChildGridGlobalAddress, searchRange, ParentGrids);

        #endregion

        //生成系メソッド
        #region creators

        /// <summary>
        /// 未作成の親グリッド（土地）を作成する処理
        /// </summary>
        /// <param name="gridPosition">作成する親グリッドのアドレス</param>
        /// <param name="biome">割り当てるバイオーム</param>
        public async UniTask<ParentGrid> CreateParentGrid(Vector2Int gridPosition, BiomeType biome, CancellationToken ct,
            GameObject childGridCubePrefab, int childYieldChunk = 0)
        {
            // Cancellation is checked before the creator runs, and the token is also handed to it.
            ct.ThrowIfCancellationRequested();

            // The creator receives the grid array and three of the four fog volumes; the bottom
            // fog is not passed, and childYieldChunk is forwarded unchanged.
            var grid = await _gridCreator.CreateParentGrid(this, ParentGrids, gridPosition, biome,
                _unexploredFogVolume, _gridOwnFogVolume, _mapEdgeFogVolume,
                childGridCubePrefab, ct, childYieldChunk);

            return grid;
        }

        #endregion
    }
}
