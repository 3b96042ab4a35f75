/*
 * Debug controller for the title scene. It supplies the panel heading and two columns: save-data
 * units and encyclopedia units. The iterator runs only when BuildMenu enumerates it, so the units
 * are constructed at that point.
 */
using System.Collections.Generic;

namespace ObbeVo
{
    // Title画面で使用するDebug関数列。
    public sealed class DebugUITitleSceneController : DebugUISceneControllerBase
    {
        protected override string Title => "TITLE DEBUG";

        protected override IEnumerable<DebugUIExecutionColumn> CreateExecutionColumns()
        {
            yield return Column(
                "SaveData",
                new DebugUIToggleTutorialCompletionUnit(),
                new DebugUIUnlockAllDifficultiesUnit(),
                new DebugUITogglePatronUnlocksUnit(),
                new DebugUIDeleteSaveDataUnit());
            yield return Column(
                "Encyclopedia",
                new DebugUIEncyclopediaClearAllUnit(),
                new DebugUIEncyclopediaOpenAllUnit());
        }
    }
}
