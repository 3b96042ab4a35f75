/*
 * Returns the cursor's target child grid, or null when there is no checker or no hit child grid.
 */
using Map;

namespace UI.Cursor.Preview
{
    internal static class PreviewTargetResolver
    {
        public static ChildGrid GetCurrentGrid(CursorHitChecker hitChecker)
        {
            if (hitChecker?.HitChildGrid == null)
                return null;

            return hitChecker.GetTargetChildGrid();
        }
    }
}
