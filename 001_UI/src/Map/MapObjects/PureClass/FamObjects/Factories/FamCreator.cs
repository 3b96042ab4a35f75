using Map.Directions;
using Fams.EditIfFamAdd;
using Items;
using Map;
using Map.FieldItem;
using Map.MapObjects;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass;
using Map.PlacerHelpers;
using UI.SelectableWindow.Managers;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects.Factories
{
    /// <summary>
    /// ファムの生成処理を表す関数型
    /// </summary>
    public delegate MapObject FamCreator(GameObject instance, InventoryUIManager uiManager, Direction4 placementDirection);
}
