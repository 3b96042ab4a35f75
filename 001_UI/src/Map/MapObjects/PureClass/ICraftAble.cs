/*
 * Crafter contract used with the recipe UI. It holds the ongoing recipe and a work speed, and
 * accepts either a recipe change that returns a result or a recipe command. It reports whether it
 * has any result and starts or stops showing itself through a RecipeUIManager. It also carries a
 * craft window and a resource-tag recorder.
 */
using Items;
using Items.Craft;
using Items.Delivery;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Map.Directions;
using Scene;
using UI.SelectableWindow.Managers;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;
using UnityEngine.UI;
using GameState;

namespace Map.MapObjects.PureClass
{
    /// <summary> クラフター系オブジェクトのインターフェイス </summary>
    public interface ICraftAble
    {
        Recipe OnGoingRecipe { get; }

        float GetWorkSpeedPerSec();

        FamType GetFamType();

        RecipeChangeResult ChangeRecipe(Recipe recipe);

        void CommandRecipe(Recipe recipe);

        bool HasAnyResult();

        UniTask StartDisplay(RecipeUIManager uiManager);
        void StopDisplay();
        

        CrafterKind GetKind();
        
        ResourceTagsRecorder getResourceTagsRecorder { get; }

        void SetWindow(UI.SelectableWindow.ISelectableWindows.CraftWindow craftWindow);

    }
}
