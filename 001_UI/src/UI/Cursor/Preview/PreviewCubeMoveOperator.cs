/*
 * Keeps the preview cube under the preview instance: on each update, registered with 200, it
 * copies the instance's x and z onto the cube while keeping the cube's own height.
 */
using Map.MapObjects.Mono;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class PreviewCubeMoveOperator : IPutPreviewUpdatable
    {
        private readonly System.Func<GameObject?> _getPreviewInstance;
        private readonly PreviewCubeMono _previewCubeInstance;

        public PreviewCubeMoveOperator(PutPreviewUpdater putPreviewUpdater, System.Func<GameObject?> getPreviewInstance,PreviewCubeMono previewCubeInstance)
        {
            _getPreviewInstance = getPreviewInstance;
            _previewCubeInstance = previewCubeInstance;
            putPreviewUpdater.AddUpdatable(200, this);
        }

        public void UpdatePreview()
        {
            // Both objects go through Unity's destroyed-object test, so nothing moves once either
            // is gone or not yet created.
            if (!_previewCubeInstance) return;
            var previewInstance = _getPreviewInstance();
            if (!previewInstance) return;
            
            var instancePos = previewInstance.transform.position;
            var previewCubePos = _previewCubeInstance.transform;
            
            previewCubePos.position = new Vector3(instancePos.x, previewCubePos.position.y, instancePos.z);
        }
    }
}
