using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Map.Biome;
using Map.MapObjects;
using UnityEngine;
using UnityEngine.Tilemaps;
using Random = UnityEngine.Random;

namespace Map.Tilemaps
{
    [RequireComponent(typeof(Tilemap))]
    public class TilemapPlacer : MonoBehaviour
    {
        /// <summary>
        /// Describes an accent tile together with the transform chosen for its cell.
        /// </summary>
        private readonly struct AccentChoice
        {
            /// <summary>
            /// Tile shown when every floor in the neighbourhood exists.
            /// </summary>
            public Tile Tile { get; }

            /// <summary>
            /// Translation applied to the accent cell whenever it becomes visible.
            /// </summary>
            public Matrix4x4 Transform { get; }

            /// <summary>
            /// Captures one chosen accent cell.
            /// </summary>
            /// <param name="tile">Chosen accent tile.</param>
            /// <param name="offset">Local offset of the accent within its cell.</param>
            public AccentChoice(Tile tile, Vector3 offset)
            {
                Tile = tile;
                Transform = Matrix4x4.Translate(offset);
            }
        }

        /// <summary>
        /// Floor cells are local to the placer: InitialPlaceBlockAsync moves the transform to the
        /// window origin, so global (minX+3, minY+2) is cell (3,2).
        /// </summary>
        [SerializeField] private Tilemap _tilemap;
        [SerializeField] private TilemapRenderer _tilemapRenderer;
        [SerializeField] private Tilemap _accentTilemap;
        [SerializeField] private TilemapRenderer _accentTilemapRenderer;
        [SerializeField] private Sprite[] _accentOptions;
        [SerializeField, Range(0f, 1f)] private float _accentSurvivalRate;
        [SerializeField] private Vector3 _accentOffset;
        private readonly Dictionary<Vector3Int, AccentChoice> _accentChoices = new();
        private TileAccentPalette _accentPalette;
        private bool _accentsReady;
        /// <summary>
        /// Accents test floor presence against this exact tile, so any other tile in a neighbouring
        /// cell hides the accent.
        /// </summary>
        [SerializeField] private TileBase _blockTile;

        [SerializeField] private BiomeType _biome;

        // 초기 배치된 셀의 전역 좌표 경계 (global_address 기준)
        private int _minX;
        /// <summary>
        /// Inclusive bounds: a window at minX 10 with width 4 gives _maxX 13, so the range checks
        /// use &gt; rather than &gt;=.
        /// </summary>
        private int _maxX;
        private int _minY;
        private int _maxY;
        private bool _hasInitialBounds;

        public TilemapRenderer TilemapRenderer => _tilemapRenderer;
        public BiomeType Biome => _biome;

        // 마스킹 상태 보존용
        private bool _prevRendererEnabled;
        private bool _isDestroyed;

        /// <summary>
        /// Repeated biome patterns share immutable initial floor data.
        /// </summary>
        private static readonly Dictionary<(BiomeType Biome, TileBase Tile, int Width, int Height), TileBase[]>
            INITIAL_TILES_CACHE = new Dictionary<(BiomeType Biome, TileBase Tile, int Width, int Height), TileBase[]>();

        // 프리뷰(hover) 타일 변경용 상태
        private TileBase _previewSavedTile;
        private Vector3Int _previewCellPosition;
        private bool _hasPreviewErased;

        /// <summary>
        /// 인스펙터에서 부여된 참조를 즉시 사용하고, 누락 시 계약 위반을 즉시 드러냅니다.
        /// </summary>
        private void Awake()
        {
            if (_tilemap == null || _tilemapRenderer == null || _accentTilemap == null || _accentTilemapRenderer == null)
            {
                throw new InvalidOperationException("TilemapPlacer requires authored floor and Accent references.");
            }

            // Accent map is tied to the floor map's visible lifecycle rather than an independent mask.
            _accentTilemapRenderer.enabled = false;
            // The palette is built once per component and disposed in OnDestroy.
            _accentPalette ??= new TileAccentPalette(_accentOptions);
        }


        /// <summary>
        /// 마스킹 렌더러 활성/비활성 전환 (프리뷰는 별도 API 사용)
        /// </summary>
        /// <param name="isEnable">활성화 여부</param>
        public void SetRendererEnabled(bool isEnable)
        {
            if (_isDestroyed || _tilemapRenderer == null)
            {
                return;
            }

            // Only one previous state is kept, so two SetRendererEnabled calls in a row lose the
            // state from before the first.
            _prevRendererEnabled = _tilemapRenderer.enabled;
            _tilemapRenderer.enabled = isEnable;
            // Accents stay hidden until the initial fill has chosen them, even if the floor
            // renderer is turned on earlier.
            _accentTilemapRenderer.enabled = isEnable && _accentsReady;
        }

        private void OnDestroy()
        {
            _isDestroyed = true;
            _accentChoices.Clear();
            _accentPalette?.Dispose();
        }

        /// <summary>
        /// 마스킹 이전 렌더러 상태로 복구
        /// </summary>
        public void RestoreRendererEnabled()
        {
            if (_isDestroyed || _tilemapRenderer == null)
            {
                return;
            }

            _tilemapRenderer.enabled = _prevRendererEnabled;
            // The accent renderer follows the restored floor state, but only once accents are
            // ready.
            _accentTilemapRenderer.enabled = _prevRendererEnabled && _accentsReady;
        }

        /// <summary>
        /// 전역 주소 기준으로 마우스 호버 프리뷰를 표시합니다.
        /// </summary>
        /// <param name="globalAddress">global_address (Vector2Int)</param>
        public void ShowTileMask(Vector2Int globalAddress)
        {
            if (_tilemap == null || !_hasInitialBounds)
            {
                return;
            }


            int globalX = globalAddress.x;
            int globalY = globalAddress.y;

            if (globalX < _minX || globalX > _maxX || globalY < _minY || globalY > _maxY)
            {
                return;
            }

            Vector3Int cellPosition = GetLocalCellPosition(globalX, globalY);
            // Re-hovering the same cell must not save the already cleared null tile over the real
            // one.
            if (_hasPreviewErased && _previewCellPosition == cellPosition)
            {
                return;
            }

            // 다른 셀을 가리키고 있었다면 우선 원복한 뒤 새로 적용
            HideTileMask();

            // The saved tile is read after HideTileMask has restored any earlier preview, so it
            // reflects the real floor.
            _previewSavedTile = _tilemap.GetTile(cellPosition);
            _previewCellPosition = cellPosition;
            _hasPreviewErased = true;

            // Going through SetFloorTile also hides accents on the eight neighbours that lose full
            // surround.
            SetFloorTile(cellPosition, null);
        }

        /// <summary>
        /// 호버 프리뷰를 해제하고 보존해둔 타일을 복원합니다.
        /// </summary>
        public void HideTileMask()
        {
            if (_tilemap == null || !_hasPreviewErased)
            {
                return;
            }

            // Restoring through SetFloorTile lets neighbouring accents reappear once their
            // surround is complete again.
            SetFloorTile(_previewCellPosition, _previewSavedTile);

            _hasPreviewErased = false;
            // After an Erase on the preview cell this restores null, so the erased cell stays
            // empty.
            _previewSavedTile = null;
        }

        /// <summary>
        /// 지정한 창 전체를 chunk 단위로 채웁니다. 각 chunk는 하나의 TileMap write입니다.
        /// </summary>
        /// <param name="minX">생성 창 시작 x.</param>
        /// <param name="minY">생성 창 시작 y.</param>
        /// <param name="width">생성 창 너비.</param>
        /// <param name="height">생성 창 높이.</param>
        /// <param name="ct">생성 취소 token.</param>
        /// <param name="frameBudgetSeconds">양보 전까지 허용하는 wall-clock 예산.</param>
        /// <param name="chunkSize">한 번에 쓰는 타일맵 블록 크기.</param>
        /// <returns>모든 타일 기록이 끝나면 완료됩니다.</returns>
        public async UniTask InitialPlaceBlockAsync(
            int minX,
            int minY,
            int width,
            int height,
            CancellationToken ct,
            float frameBudgetSeconds = 0.004f,
            int chunkSize = 32
        )
        {
            if (_tilemap == null)
            {
                return;
            }

            _minX = minX;
            _minY = minY;
            // For a width of 0 this gives _maxX = minX - 1, so every later range check rejects all
            // cells.
            _maxX = minX + width - 1;
            _maxY = minY + height - 1;
            _hasInitialBounds = true;
            // Accents from a previous generation are dropped before any floor write, so none of
            // them refer to cells of the new window.
            _accentsReady = false;
            _accentTilemapRenderer.enabled = false;
            _accentTilemap.ClearAllTiles();
            _accentChoices.Clear();

            // A pending preview belongs to the cleared map; restoring its saved tile later would
            // write into the new floor.
            _hasPreviewErased = false;
            _previewSavedTile = null;

            // Reused objects must not keep tiles from an earlier generation.
            _tilemap.ClearAllTiles();

            // Move the placer to the window origin so local cells start at zero.
            Vector3 localPosition = transform.localPosition;
            transform.localPosition = new Vector3(minX, minY, localPosition.z);

            // A chunk size of 0 or less would never advance the loops, so it is raised to 1.
            chunkSize = Mathf.Max(1, chunkSize);
            float lastYieldTime = Time.realtimeSinceStartup;
            for (int chunkY = 0; chunkY < height; chunkY += chunkSize)
            {
                for (int chunkX = 0; chunkX < width; chunkX += chunkSize)
                {
                    // Check at every chunk boundary so cancellation stops the fill promptly.
                    ct.ThrowIfCancellationRequested();

                    // Edge chunks are clipped: width 70 with chunk 32 gives blocks of 32, 32 and
                    // 6.
                    int blockWidth = Mathf.Min(chunkSize, width - chunkX);
                    int blockHeight = Mathf.Min(chunkSize, height - chunkY);
                    // The returned array is shared through the static cache and must not be
                    // modified.
                    TileBase[] tiles = GetInitialTiles(_biome, blockWidth, blockHeight);
                    BoundsInt position = new BoundsInt(chunkX, chunkY, 0, blockWidth, blockHeight, 1);

                    // Tilemap.SetTilesBlock is the atomic unit; do not split one chunk into individual cell writes.
                    _tilemap.SetTilesBlock(position, tiles);

                    // The budget is measured in real time, so a slow frame yields after fewer
                    // chunks.
                    if (Time.realtimeSinceStartup - lastYieldTime >= frameBudgetSeconds)
                    {
                        lastYieldTime = Time.realtimeSinceStartup;

                        // Yield to the next frame once the time budget is spent.
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                    }
                }
            }

            // Bounds and accents are computed only after every chunk is present.
            _tilemap.CompressBounds();
            // Choosing accents earlier would test neighbours in chunks not yet written and hide
            // accents that should show.
            ChooseInitialAccents(width, height);
            _accentTilemap.CompressBounds();
            _accentsReady = true;
            // The accent renderer only mirrors the floor renderer after the accents are complete.
            _accentTilemapRenderer.enabled = _tilemapRenderer.enabled;
        }

        /// <summary>
        /// Chunk boundaries request the same biome/block stencil repeatedly.
        /// Caching the immutable arrays avoids many small array allocations per map.
        /// </summary>
        private TileBase[] GetInitialTiles(BiomeType biome, int width, int height)
        {
            (BiomeType Biome, TileBase Tile, int Width, int Height) key = (biome, _blockTile, width, height);
            // Keyed by biome, block tile and size, so placers with different block tiles in the
            // same biome keep separate entries.
            if (!INITIAL_TILES_CACHE.TryGetValue(key, out TileBase[] tiles))
            {
                tiles = new TileBase[width * height];
                for (int i = 0; i < tiles.Length; i++)
                {
                    tiles[i] = _blockTile;
                }

                INITIAL_TILES_CACHE.Add(key, tiles);
            }

            return tiles;
        }

        /// <summary>
        /// Decorates only fully surrounded interior floor and retains the choice for every neighbour update.
        /// </summary>
        private void ChooseInitialAccents(int width, int height)
        {
            const int interiorMargin = 1;

            // Each accent is jittered by up to half a child cell on x and y, added to the fixed
            // _accentOffset.
            float maximumOffset = GridSizeMeasure.CHILD_SIZE * 0.5f;
            // The one-cell margin leaves out the window edge, where some of the 3x3 neighbourhood
            // is outside the filled area.
            for (int y = interiorMargin; y < height - interiorMargin; y++)
            {
                for (int x = interiorMargin; x < width - interiorMargin; x++)
                {
                    // A survival rate of 1 keeps every interior cell, because Random.value never
                    // exceeds 1.
                    if (_accentSurvivalRate <= 0f || Random.value > _accentSurvivalRate)
                    {
                        // Zero survival is an early rejection and never creates an accent choice.
                        continue;
                    }

                    // The choice stores tile and transform before anything is written to the accent map.
                    Tile tile = _accentPalette.GetOption(Random.Range(0, _accentPalette.Count));
                    Vector3 offset = _accentOffset + new Vector3(
                        Random.Range(-maximumOffset, maximumOffset),
                        Random.Range(-maximumOffset, maximumOffset),
                        0);
                    Vector3Int localCell = new Vector3Int(x, y, 0);
                    AccentChoice choice = new AccentChoice(tile, offset);
                    // Add throws on a duplicate key, so this relies on _accentChoices being
                    // cleared before the fill.
                    _accentChoices.Add(localCell, choice);

                    // Qualification still controls when the accent may become visible.
                    RefreshAccent(localCell, choice);
                }
            }
        }

        /// <summary>
        /// Locally transitions one floor cell and refreshes only the nine-cell neighbourhood.
        /// </summary>
        private void SetFloorTile(Vector3Int cell, TileBase tile)
        {
            // Writing the same tile again would only repeat the neighbour refresh.
            if (_tilemap.GetTile(cell) == tile)
            {
                return;
            }

            _tilemap.SetTile(cell, tile);
            // Only a chosen accent within one cell of the change can have its 3x3 qualification
            // altered.
            for (int deltaY = -1; deltaY <= 1; deltaY++)
            {
                for (int deltaX = -1; deltaX <= 1; deltaX++)
                {
                    Vector3Int neighbour = cell + new Vector3Int(deltaX, deltaY, 0);
                    if (_accentChoices.TryGetValue(neighbour, out AccentChoice choice))
                    {
                        RefreshAccent(neighbour, choice);
                    }
                }
            }
        }

        /// <summary>
        /// Synchronizes one retained accent with complete current floor presence.
        /// </summary>
        private void RefreshAccent(Vector3Int cell, AccentChoice choice)
        {
            bool qualified = true;
            // The outer condition stops the scan once the inner loop finds a missing floor tile.
            for (int deltaY = -1; deltaY <= 1 && qualified; deltaY++)
            {
                for (int deltaX = -1; deltaX <= 1; deltaX++)
                {
                    Vector3Int floorCell = cell + new Vector3Int(deltaX, deltaY, 0);
                    if (_tilemap.GetTile(floorCell) != _blockTile)
                    {
                        qualified = false;
                        break;
                    }
                }
            }

            Tile desired = qualified ? choice.Tile : null;
            // Skipping an unchanged tile avoids resetting its transform matrix.
            if (_accentTilemap.GetTile(cell) == desired)
            {
                return;
            }

            _accentTilemap.SetTile(cell, desired);
            // A cleared cell carries no transform, so it is set again each time the accent is
            // written back.
            if (qualified)
            {
                // The same retained transform applies every time this cell becomes visible.
                _accentTilemap.SetTransformMatrix(cell, choice.Transform);
            }
        }


        public bool HasPreviewErased => _hasPreviewErased;

        /// <summary>
        /// 전역 좌표를 로컬 그리드 좌표로 변환
        /// </summary>
        /// <param name="globalX">전역 X 좌표</param>
        /// <param name="globalY">전역 Y 좌표</param>
        /// <returns>로컬 그리드 위치</returns>
        private Vector3Int GetLocalCellPosition(int globalX, int globalY)
        {
            return new Vector3Int(globalX - _minX, globalY - _minY, 0);
        }

        /// <summary>
        /// 특정 셀을 지웁니다 (오브젝트가 배치된 위치)
        /// </summary>
        /// <param name="x">전역 x 좌표 (global_address.x)</param>
        /// <param name="y">전역 y 좌표 (global_address.y)</param>
        public void Erase(int x, int y)
        {
            if (_tilemap == null || !_hasInitialBounds)
            {
                return;
            }

            // 초기 배치된 셀 범위 체크
            if (x < _minX || x > _maxX || y < _minY || y > _maxY)
            {
                return;
            }

            Vector3Int cellPosition = GetLocalCellPosition(x, y);

            // 지우려는 셀에 프리뷰 저장된 타일이 남아있다면 무효화
            if (_hasPreviewErased && _previewCellPosition == cellPosition)
            {
                _previewSavedTile = null;
            }

            SetFloorTile(cellPosition, null);
        }

        /// <summary>
        /// 지운 타일을 복구합니다 (오브젝트가 제거된 위치)
        /// </summary>
        /// <param name="x">전역 x 좌표 (global_address.x)</param>
        /// <param name="y">전역 y 좌표 (global_address.y)</param>
        public void Recover(int x, int y)
        {
            if (_tilemap == null || !_hasInitialBounds)
            {
                return;
            }

            // 초기 배치된 셀 범위 체크
            if (x < _minX || x > _maxX || y < _minY || y > _maxY)
            {
                return;
            }

            Vector3Int cellPosition = GetLocalCellPosition(x, y);

            if (_hasPreviewErased && _previewCellPosition == cellPosition)
            {
                // The cell is still hidden by the preview, so recovery updates only the saved tile
                // and HideTileMask restores it.
                _previewSavedTile = _blockTile;
                return;
            }

            SetFloorTile(cellPosition, _blockTile);
        }
    }
}
