// Stand-in for Unity (Tilemap module): Grid, Tilemap, Tile/TileBase and TilemapRenderer as plain cell storage (nothing renders).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GridLayout : Behaviour { }
    public sealed class Grid : GridLayout { }
}

namespace UnityEngine.Tilemaps
{
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1 }

    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public enum ColliderType { None = 0, Sprite = 1 }
        public Sprite sprite { get; set; }
        public TileFlags flags { get; set; } = TileFlags.LockColor;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;
    }

    public sealed class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Matrix4x4> _matrices = new Dictionary<Vector3Int, Matrix4x4>();
        Vector3Int _origin, _size;

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out var t) && t != null ? t : null;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) { _tiles.Remove(position); _matrices.Remove(position); return; }
            _tiles[position] = tile;
            Grow(position);
        }

        // Tiles are laid out x fastest, then y, then z, like Unity.
        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            if (tileArray == null) throw new ArgumentNullException(nameof(tileArray));
            int sx = position.size.x, sy = position.size.y, sz = position.size.z;
            if (tileArray.Length < sx * sy * sz) throw new ArgumentException("Not enough tiles for the block size.", nameof(tileArray));
            int i = 0;
            for (int z = 0; z < sz; z++)
                for (int y = 0; y < sy; y++)
                    for (int x = 0; x < sx; x++)
                        SetTile(new Vector3Int(position.xMin + x, position.yMin + y, position.zMin + z), tileArray[i++]);
        }

        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform)
        {
            if (_tiles.ContainsKey(position)) _matrices[position] = transform;
        }

        public void ClearAllTiles() { _tiles.Clear(); _matrices.Clear(); _origin = _size = Vector3Int.zero; }

        public void CompressBounds()
        {
            if (_tiles.Count == 0) { _origin = _size = Vector3Int.zero; return; }
            bool first = true;
            Vector3Int min = default, max = default;
            foreach (var p in _tiles.Keys)
            {
                if (first) { min = max = p; first = false; continue; }
                min = Vector3Int.Min(min, p); max = Vector3Int.Max(max, p);
            }
            _origin = min;
            _size = max - min + Vector3Int.one;
        }

        void Grow(Vector3Int p)
        {
            if (_size.x == 0 || _size.y == 0 || _size.z == 0) { _origin = p; _size = Vector3Int.one; return; }
            var min = Vector3Int.Min(_origin, p);
            var max = Vector3Int.Max(_origin + _size - Vector3Int.one, p);
            _origin = min;
            _size = max - min + Vector3Int.one;
        }
    }

    public sealed class TilemapRenderer : Renderer { }
}
