/*
 * Base for hover panels that sit on their own Canvas, letting callers raise its sorting order one
 * step per call.
 */
using UnityEngine;

namespace UI.Information
{
    [RequireComponent(typeof(Canvas))]

    public abstract class HoverInfoBase : MonoBehaviour
    {
        Canvas _canvasUI;

        public void AddOrderInLayer()
        {
            if (!_canvasUI)
            {
                _canvasUI = GetComponent<Canvas>();
            }

            _canvasUI.sortingOrder += 1;
        }
    }
}
