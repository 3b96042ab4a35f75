/*
 * Opens the craft window when a smelter or crafter object is clicked. The setters accept only
 * those object kinds and a CraftUIManager, and throw otherwise. Clicked returns early while the
 * game is ending. It then gets the recipes for the object's kind, creates the window on the first
 * click, points it at the clicked object, and opens it with the recipe count.
 */
using System;
using GameState;
using Items;
using Items.Craft;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using UI.SelectableWindow.ISelectableWindows;
using UI.SelectableWindow.Managers;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;

namespace Map.MapObjects.Mono.Fam
{
    public class FamCraftClickReceiver : ObjectClickReceiverBase, IClassifiedClickable
    {
        public MapInteractionResult InteractionResult => MapInteractionResult.ViewOnly;

        public void Clicked()
        {
            if (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame()) return;
            IsSet();

            // Throws if the receiver was set up with a manager that is not a CraftUIManager or an
            // object that is not ICraftAble.
            if (uiManager is not CraftUIManager craftUIManager
                || mapObjectClass is not ICraftAble craftAble)
                throw new ArgumentException("Wrong Manager or object" + uiManager + " / " + mapObjectClass);

            var kind = craftAble.GetKind();
            var recipes = RecipeManagers.instance.GetManager(kind).GetRecipes();

            // The window is created on the first click only, and later clicks reuse it.
            if (craftUIManager.GetWindow() == null) craftUIManager.CreateWindow(kind);

            // Refer is called only when the window is a CraftWindow; any other window type opens
            // without being pointed at the object.
            if (craftUIManager.GetWindow() is CraftWindow craftWindow) craftWindow.Refer(craftAble);

            craftUIManager.OpenWindow(recipes.Count);
        }

        public override void SetMapObject(MapObject objectToSet)
        {
            if (objectToSet is not (SmelterObject or CrafterObject))
                throw new ArgumentException("The mapObject is not a CrafterObject: " + objectToSet.GetType().Name);
            base.SetMapObject(objectToSet);
        }

        public override void SetUIManager(WindowUIManagerBase uiManagerToSet)
        {
            var craftUIManager = uiManagerToSet as CraftUIManager;
            if (craftUIManager == null)
                throw new ArgumentException("The uiManager is not a CraftUIManager:" + uiManagerToSet.GetType());
            base.SetUIManager(craftUIManager);
        }
    }
}
