/*
 * Hides the child grid cube under the preview cube while WillHideChildCube has been set to true,
 * and turns it back on when the target changes or hiding ends. The constructor registers the
 * object with PutPreviewUpdater, and UpdatePreview keeps _hiddenCube to remember which cube it
 * switched off.
 */
using Map.MapObjects.Mono;

namespace UI.Cursor.Preview
{
    /// <summary>
    /// プレビューキューブが上書き表示している間、その下の子グリッドキューブを隠す。
    /// 隠す対象が変わるか隠す必要がなくなったら、隠していたキューブを戻す。
    /// </summary>
    public class ChildCubeViewOperator : IPutPreviewUpdatable
    {
        private readonly PreviewCubeMono _previewCubeInstance;
        private readonly System.Func<ChildGridCubeMono> _getChildCube;
        private bool _willHide;
        private ChildGridCubeMono _hiddenCube;

        public ChildCubeViewOperator(PutPreviewUpdater putPreviewUpdater, PreviewCubeMono previewCubeInstance,
            System.Func<ChildGridCubeMono> getChildCube)
        {
            _previewCubeInstance = previewCubeInstance;
            _getChildCube = getChildCube;
            // Runs right after the cube view operator (201) has decided whether to hide.
            putPreviewUpdater.AddUpdatable(PreviewUpdateOrders.HideChildCube, this);
        }

        public void WillHideChildCube(bool willHide)
        {
            _willHide = willHide;
        }

        public void UpdatePreview()
        {
            // Unity's bool check treats a destroyed preview cube as absent, so target becomes null
            // and any hidden cube is restored.
            var target = _willHide && _previewCubeInstance ? _getChildCube() : null;
            // The old cube is re-enabled only on a change; when it is the same cube it simply
            // stays hidden.
            if (_hiddenCube != target)
            {
                if (_hiddenCube) _hiddenCube.EnableCurrent(true);
                _hiddenCube = null;
            }

            if (!target) return;
            target.EnableCurrent(false);
            _hiddenCube = target;
        }
    }
}
