/*
 * A debug button that shows or hides the unexplored-fog renderer. It reaches the renderer through
 * GameStateManager and the GridManager.
 */
using GameState;
using UnityEngine;

namespace ObbeVo
{
    public sealed class DebugUISwitchFogVisibleUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "SwitchFogVisible";

        protected override DebugUIExecutionResult Execute()
        {
            var gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                return new DebugUIExecutionResult("GameStateManager is missing.");
            }

            var gridManager = gameStateManager.GetGridManager();
            // Each link in the chain is checked separately, so the message names the one that is
            // missing.
            if (!gridManager)
            {
                return new DebugUIExecutionResult("GridManager is missing.");
            }

            var fogRenderer = gridManager.UnexploredFogRenderer;
            if (!fogRenderer)
            {
                return new DebugUIExecutionResult("UnexploredFogVolume MeshRenderer is missing.");
            }

            // Flipping forceRenderingOff hides the fog without disabling the renderer, and
            // pressing again shows it.
            fogRenderer.forceRenderingOff = !fogRenderer.forceRenderingOff;
            return new DebugUIExecutionResult(
                $"UnexploredFogVolume is {(fogRenderer.forceRenderingOff ? "hidden" : "visible")}.");
        }
    }
}
