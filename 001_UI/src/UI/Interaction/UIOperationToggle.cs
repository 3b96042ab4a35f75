/*
 * Toggle whose pointer press, click and submit are gated by a UIPointerOperation, while state
 * changes stay in the base Toggle. A press reaches the base only after the operation captures it,
 * a click only while the same pointer is still current, and the pointer is released on click and
 * on disable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    /// <summary>Toggleのpointer入力を同じ判定契約で扱う。state変更だけをToggle側へ委譲する。</summary>
    public sealed class UIOperationToggle : Toggle
    {
        [SerializeField] private UIPointerOperation _input;

        public void InvalidatePress() => _input?.Release();

        public void InitializeDynamic(UIInputView owner)
        {
            if (!_input) throw new System.InvalidOperationException("Toggle pointer dependency is missing.");
            _input.InitializeDynamic(owner);
        }

        public override void OnPointerDown(PointerEventData data)
        {
            // A press the operation does not capture never reaches the base Toggle.
            if (IsInteractable() && _input && _input.Capture(data)) base.OnPointerDown(data);
        }

        public override void OnPointerClick(PointerEventData data)
        {
            // allow is read before Release; the release and ConsumePointer then run on every
            // click, accepted or not.
            bool allow = _input && _input.IsCurrentPointer(data) && IsInteractable();
            _input?.Release();
            UIInputCoordinator.Current?.ConsumePointer(data);
            if (!allow) return;
            base.OnPointerClick(data);
        }

        public override void OnSubmit(BaseEventData data)
        {
            // Without a pointer operation, submit is dropped.
            if (_input && _input.CanDispatch) base.OnSubmit(data);
        }

        protected override void OnDisable()
        {
            _input?.Release();
            base.OnDisable();
        }
    }
}
