/*
 * Opens the trade UI for its assigned trade object when clicked, and reports the interaction as
 * view-only.
 */
using Map.MapObjects.PureClass.UniqueObjects;
using UI.Trade;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public sealed class TradeObjectClickReceiver : MonoBehaviour, IClassifiedClickable
    {
        public MapInteractionResult InteractionResult => MapInteractionResult.ViewOnly;

        public void SetMapObject(TradeObject tradeObject)
        {
            _tradeObject = tradeObject;
        }

        public void Clicked()
        {
            // No trade opens while the game is ending, or when the trade is unset or completed.
            if (GameState.GameStateManager.Instance && GameState.GameStateManager.Instance.IsEndingGame()) return;
            if (_tradeObject == null || _tradeObject.IsCompleted) return;

            var tradeUIManager = ResolveTradeUIManager();
            if (!tradeUIManager)
            {
                Debug.LogWarning("[TradeObjectClickReceiver] TradeUIManager is not found.");
                return;
            }

            tradeUIManager.OpenTrade(_tradeObject);
        }

        private TradeUIManager ResolveTradeUIManager()
        {
            // Unity's check also discards a cached manager that has been destroyed, which forces a
            // fresh search.
            if (_tradeUIManager) return _tradeUIManager;

            // The search includes inactive objects, so a hidden trade UI is still found.
            _tradeUIManager = Object.FindFirstObjectByType<TradeUIManager>(FindObjectsInactive.Include);
            return _tradeUIManager;
        }

        private TradeObject _tradeObject;
        private TradeUIManager _tradeUIManager;
    }
}
