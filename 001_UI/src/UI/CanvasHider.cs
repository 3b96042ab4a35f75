/*
 * Toggles every Canvas under this object, its own included, except those listed as exempt, each
 * time the bound input callback fires.
 */
using System.Collections.Generic;
using UI.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasHider : MonoBehaviour
    {
        private Canvas[] _canvas;
        private bool _activated = false;
        [SerializeField]
        private List<Canvas> _noHideCanvas;
        public void SwitchCanvasActivation(InputAction.CallbackContext context)
        {
            _canvas = GetComponentsInChildren<Canvas>(true);
            if (_canvas != null)
            {
                foreach (var canvas in _canvas)
                {
                    if (!_noHideCanvas.Contains(canvas))
                    {
                        // The first call writes false, because _activated starts false, which
                        // hides the canvases; the flag then flips so the next call shows them
                        // again.
                        canvas.enabled = _activated;
                    }
                }
            }
            _activated = !_activated;
        }
    }
}
