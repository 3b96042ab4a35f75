using System;
using UnityEngine;

namespace Map.Tilemaps
{
    public class ZDepthManager
    {
        private const int DepthMax = 15;
        private const float HeightUnit = 0.001f;
        /// <summary>
        /// With depths 0 to 14, z offsets run from -0.015 up to about -0.001.
        /// </summary>
        private const float RootZ = -0.015000001f;
        /// <summary>
        /// An 11x11 table; ApplyDepth indexes it directly, so grid positions outside 0..10 throw.
        /// </summary>
        private readonly int[,] _depthMap = new int[11, 11];

        /// <summary>
        /// 전체 TilemapPlacer 인스턴스에 대한 깊이값(셀 단위)을 한 번에 계산합니다.
        /// </summary>
        /// <param name="tilemapInstances">초기 배치 생성된 타일맵 목록</param>
        public ZDepthManager(TilemapPlacer[,] tilemapInstances)
        {
            CreateDepthMap();
            int countX = tilemapInstances.GetLength(0);
            int countY = tilemapInstances.GetLength(1);
            for (int x = 0; x < countX; x++)
            {
                for (int y = 0; y < countY; y++)
                {
                    TilemapPlacer target = tilemapInstances[x, y];
                    if (target == null)
                    {
                        continue;
                    }

                    // 로컬 해당 타일맵에 포지션, sorting 일괄적 적용
                    ApplyDepth(
                        target,
                        x,
                        y
                    );
                }
            }
        }

        private void CreateDepthMap()
        {
            // 루트는 -0.015f + 계산 = -0.015f ~ -0.001f
            int size = 11;
            int center = size / 2;
            for (int y = 0; y < size; y++)
            {
                // Distance from the centre row is weighted double: at x=5, y=0 the depth is 0 +
                // 2*5 = 10.
                int xOffset = Math.Abs(y - center);
                for (int x = 0; x < size; x++)
                {
                    int yOffset = Math.Abs(x - center);
                    // The largest sum is 5 + 2*5 = 15, which the modulo wraps to 0 at the four
                    // corners.
                    int depthValue = (yOffset + 2 * xOffset) % DepthMax;
                    _depthMap[x, y] = depthValue;
                }
            }
        }

        /// <summary>
        /// 특정 타일맵 하나에 대한 깊이값(셀 단위)을 계산해 적용합니다.
        /// </summary>
        /// <param name="placer">대상 타일맵</param>
        /// <param name="x">타일맵 X 좌표</param>
        /// <param name="y">타일맵 Y 좌표</param>
        public void ApplyDepthToSingle(TilemapPlacer placer, int x, int y)
        {
            if (placer == null)
            {
                return;
            }
            ApplyDepth(placer, x, y);
        }

        // 특정 맵에 깊이감 적용
        private void ApplyDepth(TilemapPlacer applyTo, int x, int y)
        {
            float zOffset = RootZ + HeightUnit * _depthMap[x, y]; // 계산
            Vector3 p = applyTo.transform.localPosition;
            // The offset is added to the current z, so applying twice to the same placer moves it
            // twice.
            applyTo.transform.localPosition = new Vector3(p.x, p.y, p.z + zOffset); // position.z 적용
            applyTo.TilemapRenderer.sortingLayerName = "Tilemap"; // tilemap 적용
            // Sorting order uses the same depth value as z, so both orderings agree.
            applyTo.TilemapRenderer.sortingOrder = _depthMap[x, y]; // sorting order 적용
        }
    }
}
