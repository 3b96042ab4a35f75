/*
 * Represents one cell of a map grid inside a ParentGrid. It holds the cell's local and global
 * address, its world position and an occupied flag that outside code sets. CreateAsync runs the
 * private constructor and then builds the cell's visual cube. The constructor puts two FogClearer
 * components on the anchor object, one for the unexplored fog volume and one for the owned-grid
 * fog volume, and FindThisGrid and OnOwn later fire them. GetNearbyDirection maps a world point to
 * one of four directions around the cell centre.
 */
using Cysharp.Threading.Tasks;
using Map.Directions;
using Map.Fog;
using Map.MapObjects;
using Map.MapObjects.Mono;
using UnityEngine;
using VolumetricFogAndMist2;

namespace Map
{
    public class ChildGrid
    {
        public const string CubePrefabAddress = "Assets/3d/Prefab/ChildGridCubes.prefab";
        bool _isOccupied;
        readonly ParentGrid _parentGrid;
        public Vector2Int LocalAddress { get; }
        public Vector2Int GlobalAddress { get; }
        public Vector3 WorldPosition { get; }
        public bool IsOccupied => _isOccupied;
        public ParentGrid ParentGrid => _parentGrid;
        public bool IsOwn => _parentGrid.IsOwn ;
        readonly GameObject _anchorObject;
        public ChildGridCubeMono cubeMono;
        readonly FogClearer _fogClearerExplore;
        readonly FogClearer _fogClearerOwn;

        ChildGrid(ParentGrid parentGrid, Vector2Int localAddress, Vector3 worldPosition, GameObject anchorObject, VolumetricFog unExploredFogVolume, VolumetricFog gridOwnFogVolume, VolumetricFog mapEdgeFogVolume)
        {
            _anchorObject = anchorObject;
            _parentGrid = parentGrid;
            LocalAddress = localAddress;
            GlobalAddress = GridManager.GetGlobalAddress(parentGrid.Address,localAddress);
            WorldPosition = worldPosition;
            _isOccupied = false;
            // Each FogClearer is initialised with a single volume, so two components are needed to
            // clear the explored and owned fog layers independently.
            _fogClearerExplore = anchorObject.AddComponent<FogClearer>();
            _fogClearerOwn = anchorObject.AddComponent<FogClearer>();
            _fogClearerExplore.Initialize(unExploredFogVolume);
            _fogClearerOwn.Initialize(gridOwnFogVolume);
            // The map-edge volume is only touched here, at the anchor's position; no other method
            // in this class refers to it.
            mapEdgeFogVolume.SetFogOfWarAlpha(anchorObject.transform.position, -1f, 0f, 0f);
        }

        public static UniTask<ChildGrid> CreateAsync(ParentGrid parentGrid, Vector2Int localAddress, Vector3 worldPosition, GameObject anchorObject, VolumetricFog unexploredFogVolume,
            VolumetricFog gridOwnFogVolume, VolumetricFog mapEdgeFogVolume, GameObject childGridCubePrefab)
        {
            var grid = new ChildGrid(parentGrid, localAddress, worldPosition,anchorObject,unexploredFogVolume,gridOwnFogVolume,mapEdgeFogVolume);
            grid.CreateCube(grid.GlobalAddress.ToString(), childGridCubePrefab);
            // All work is synchronous, so the returned task has already completed.
            return UniTask.FromResult(grid);
        }
        void CreateCube(string namePrefix, GameObject childGridCubePrefab)
        {
            float cubeSize = GridSizeMeasure.CHILD_SIZE;
            // Unity's overloaded bool check also catches a destroyed anchor; in that case no cube
            // is made and cubeMono stays null.
            if (!_anchorObject) return;
            Vector3 basePos = _anchorObject.transform.position;
            // The centre sits half a cube below y = 0; for example, a size of 2 puts the centre at
            // y = -1.
            Vector3 spawnPosition = new Vector3(basePos.x, -cubeSize / 2f, basePos.z);
            var childGridCube = Object.Instantiate(childGridCubePrefab,spawnPosition,Quaternion.identity);
            childGridCube.name = namePrefix + "ChildGridCube";
            cubeMono = childGridCube.GetComponent<ChildGridCubeMono>();
            cubeMono.transform.localScale = new Vector3(cubeSize,cubeSize,cubeSize);
            // SetParent keeps world position by default, so the cube stays where it spawned after
            // moving under the parent grid's cube container.
            cubeMono.transform.SetParent(this.ParentGrid.childGridCubes.transform);
            cubeMono.SetBiome(this.ParentGrid.Biome);
        }

        public void SetOccupied(bool occupied)
        {
            _isOccupied = occupied;
        }
        public Direction4 GetNearbyDirection(Vector3 position)
        {
            var offset = position - WorldPosition;
            offset.y = 0f;
            // A point at the cell centre has no horizontal direction, so North is returned as a
            // fixed fallback rather than passing a zero vector on.
            if (offset.sqrMagnitude <= Mathf.Epsilon)
            {
                return Direction4.North;
            }

            return DirectionCalc.GetDirectionFromVector(offset);
        }
        public void FindThisGrid()
        {
            // The guard skips fog clearing once the component has been destroyed.
            if (!_fogClearerExplore) return;
            _fogClearerExplore.ClearFog(true, 1f);
        }

        public void OnOwn()
        {
            if (!_fogClearerOwn) return;
            _fogClearerOwn.ClearFog(true,1f);
        }
    }
}
