/*
 * One tutorial placement step, run asynchronously. Every collaborator it may use, from the grid
 * manager and placers to the inventory UI and game mode, is passed in as an argument.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UI.SelectableWindow;
using UI.SelectableWindow.Managers;
using UnityEngine;
using Scene;
using GameState;

namespace Map.PlacerHelpers
{
    /// <summary>
    /// チュートリアル設置で、要求された1件を実際に設置する処理を表す。
    /// </summary>
    public interface IPlacementCommand
    {
        UniTask ExecuteAsync(
            GridManager gridManager,
            UniqueObjectPlacers uniqueObjectPlacers,
            MapObjectPlacer mapObjectPlacer,
            UI.SelectableWindow.Managers.InventoryUIManager invUIManager,
            GameMode gameMode);
    }
}
