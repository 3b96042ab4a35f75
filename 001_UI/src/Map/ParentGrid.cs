/*
 * Holds one parent grid cell: its address, biome, ownership and purchase flags, its child grid
 * array, child GameObjects and its four-way neighbors. Buying it sets ownership, lets unowned
 * neighbors be purchased, marks child grids and the map objects on it as found inside one
 * discovery batch, then starts unique object placement in the background. ChildGrids stays null
 * until RegisterChildGrid is called, so the child lookup and ownership need that call first.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Map.Biome;
using Map.Directions;
using Map.Fog;
using Map.GridManagerHelpers;
using Map.Initializer;
using Map.MapObjects.PureClass;
using Map.PlacerHelpers;
using Utility.SaveData;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// 親グリッドを表すクラス。指定されたサイズなら自動で同大サイズの子グリッド生成する
    /// </summary>
    public class ParentGrid
    {
        public Vector2Int Address { get; private set; }      // 親グリッドの座標
        public BiomeType Biome { get; private set; }         // 親グリッドのバイオーム
        public bool IsOwn { get; private set; }               // このグリッドを所有しているか
        public bool CanPurchase { get; private set; }         // 購入可能か

        private readonly GameObject _parentGridObject;     // 親グリッドのGameObject
        private UniqueObjectPlacerOnGame _placer;     // ポータル配置クラス 
        public GameObject GetObject() => _parentGridObject;
        
        
        /// <summary>
        /// Keyed by child address. The indexer throws on a missing key.
        /// </summary>
        private readonly Dictionary<Vector2Int, GameObject> _childGridObjects; // 子グリッドのGameObject辞書
        public    readonly GameObject childGridCubes; // 子グリッドのキューブを管理するGameObject
        /// <summary>
        /// 子グリッドのデータ構造
        /// </summary>
        public ChildGrid[,] ChildGrids { get; private set; }

        private readonly FogClearer _fogClearer;
        
        // ◆ このグリッドのネイバー情報 ◆
        public Dictionary<Direction4, ParentGrid> Neighbors { get; private set; }
        public ParentGrid TryGetNeighbor(Direction4 direction) => Neighbors.GetValueOrDefault(direction);

        // ------------
        // コンストラクタ
        // ------------
        public ParentGrid(Vector2Int address, BiomeType biome, float size, int childGridCountPerSide, UniqueObjectPlacerOnGame uniqueObjectPlacerOnGame)
        {
            Address        = address;
            Biome          = biome;
            
            Neighbors      = new Dictionary<Direction4, ParentGrid>();

            (GameObject parent, Dictionary<Vector2Int, GameObject> children) = GridHierarchyCreator.CreateGrid(size, address, childGridCountPerSide);
            _parentGridObject = parent;
            _childGridObjects = children;
            // Created under the parent grid object, so destroying the parent grid also removes the
            // cubes.
            childGridCubes = new ("ChildGridCubes"); childGridCubes.transform.SetParent(_parentGridObject.transform);

            _placer = uniqueObjectPlacerOnGame;
        }

        /// <summary>
        /// 親グリッドに子グリッドを格納する。初期化コード内で使う。
        /// </summary>
        /// <param name="childGrids">グリッドマネージャーレポジトリに保管されていた親グリッドの子グリッド構造体</param>
        public void RegisterChildGrid(ChildGrid[,] childGrids)
        {
            ChildGrids = childGrids;
        }

        /// <summary>
        /// 子グリッドを取得
        /// </summary>
        /// <param name="childAddress">グリッドのアドレス</param>
        /// <returns>存在したグリッドを返す</returns>
        public ChildGrid GetChildGrid(Vector2Int childAddress)
        {
            // Dimension 0 is x and dimension 1 is y. With 10 cells per side, x from 0 to 9 is
            // accepted and x = 10 throws.
            if (childAddress.x < 0 || childAddress.x >= ChildGrids.GetLength(0) ||
                childAddress.y < 0 || childAddress.y >= ChildGrids.GetLength(1))
                throw new System.ArgumentOutOfRangeException(nameof(childAddress), "Position is out of range.");

            return ChildGrids[childAddress.x, childAddress.y];
        }

        
        /// <summary>
        /// 子グリッドのUI用GameObjectを取得
        /// </summary>
        /// <param name="childAddress">グリッドのアドレス</param>
        /// <returns>グリッドのUIオブジェクトを返す</returns>
        public GameObject GetChildGridObject(Vector2Int childAddress) => _childGridObjects[childAddress];

        /// <summary>
        /// 隣接するグリッドを登録します。
        /// </summary>
        /// <param name="direction">隣接方向（例：東、西、南、北）</param>
        /// <param name="neighborGrid">隣接するグリッド</param>
        public void SetNeighbor(Direction4 direction, ParentGrid neighborGrid)
        {
            // TryAdd keeps the first neighbor registered for a direction. Later calls for that
            // direction are ignored.
            Neighbors.TryAdd(direction, neighborGrid);
        }

        // ◆ 親グリッドを「所有状態」に変え、 ◆
        // ◆ ユニークオブジェクトの配置を試行する ◆
        public void Own(MapObjectDictionary dict)
        {
            ApplyOwnership(dict);
            // The grid at the origin places the initial portals; every other grid runs the normal
            // on-own placement. Both tasks are fire-and-forget, so Own returns before placement
            // ends.
            if(Address == Vector2Int.zero) Cysharp.Threading.Tasks.UniTaskExtensions.Forget(_placer.PlaceInitialPortals(this));
            else Cysharp.Threading.Tasks.UniTaskExtensions.Forget(_placer.PlaceOnOwn(this));
        }

        private void ApplyOwnership(MapObjectDictionary dict)
        {
            IsOwn = true;
            CanPurchase = false;
            
            //------「購入可能」を付与 -------
            for (int dir4 = 0; dir4 < 4; dir4++)
            {
                // Steps through the four directions by integer value. Missing neighbors and
                // neighbors that are already owned are skipped.
                if (Neighbors.GetValueOrDefault((Direction4)dir4) is { IsOwn: false } grid)
                    grid.SetCanPurchase(true);
            }
            
            // Each child grid is marked found before its OnOwn handler runs.
            foreach (var child in ChildGrids)
            {
                child.FindThisGrid();
                child.OnOwn();
            }
            
            // Discovery calls inside the batch are grouped. The finally block ends the batch even
            // if finding an object throws. Null entries in the object list are skipped.
            var b = EncyclopediaDiscoveryService.BeginBatch();
            try
            {
                EncyclopediaDiscoveryService.Biome(Biome);
                var mOs = dict.GetMapObjectsOnParentGrid(this);
                foreach (var m in mOs)
                {
                    m?.FindThisObject();
                }
            }
            finally
            {
                b.Dispose();
            }
        }
        private void SetCanPurchase(bool canPurchase) => CanPurchase = canPurchase;

        /// <summary>
        /// 隣接する親グリッドの所有状況に応じて CanPurchase を設定する。
        /// すでに所有済みなら何もしない。
        /// </summary>
        public void TrySetCanPurchaseFromNeighbors()
        {
            // Only ever sets the flag to true. A grid whose owned neighbors are gone keeps
            // CanPurchase as it was.
            if (IsOwn) return; // 所有済みなら不要

            foreach (var neighbor in Neighbors.Values)
            {
                if (neighbor is { IsOwn: true })
                {
                    SetCanPurchase(true);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Returns the placement task so callers can await it, unlike Own, which forgets it.
        /// </summary>
        public UniTask RetryPlaceUniqueObjectsAsync()
        {
            return _placer.PlaceOnOwn(this);
        }
    }
}
