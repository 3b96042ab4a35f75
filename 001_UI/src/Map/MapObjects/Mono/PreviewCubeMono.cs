/*
 * Preview cube view whose OverrideView reapplies the set object and main direction only when the
 * connection array or the direction has changed.
 */
using Map.Directions;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// PreviewCube表示用クラス
    /// </summary>
    public class PreviewCubeMono : ChildGridCubeMono
    {
        /// <summary>PreviewCube用Prefabのアドレス</summary>
        public const string Address = "PreviewCube";
        private Direction4 _mainDirection;

        /// <summary>
        /// 表示を上書きする
        /// </summary>
        /// <param name="connectionArray"></param>
        /// <param name="mainDirection"></param>
        /// <param name="setObj"></param>
        public void OverrideView(bool[] connectionArray, Direction4 mainDirection, CubeSetObj setObj)
        {
            // The array test compares references, not elements, so a different array with equal
            // contents still counts as a change.
            if (connectionArray != ConnectionArray || mainDirection != _mainDirection)
            {
                // Stores a copy so later edits to the caller's array don't alter the stored
                // connections.
                ConnectionArray = (bool[])connectionArray.Clone();
                _mainDirection = mainDirection;
                SetObject(setObj);
                SetMainDirection(mainDirection);
            }
        }
    }
}
