/*
 * Binding composite that passes the main control's value only when the held keyboard modifiers
 * match a configured set exactly and each required modifier went down no later than the main
 * control. A mismatch latches the composite at zero until the main control is released or pressed
 * anew, so adding a modifier mid-hold cannot start or resume the action. Modifiers reported active
 * by PlayerAction.PlacementModifierInput can optionally be tolerated as extras.
 */
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace Input
{
    [DisplayStringFormat("{modifier1}+{modifier2}+{modifier3}+{binding}")]
    public sealed class ExactKeyboardModifierComposite :
        InputBindingComposite<float>
    {
        public const string CompositeName = "ExactKeyboardModifier";

        /// <summary>
        /// Part indices filled by the Input System; in the press-order check modifier1 stands for
        /// Shift, modifier2 for Ctrl and modifier3 for Alt.
        /// </summary>
        [InputControl]
        public int binding;

        [InputControl(layout = "Button")]
        public int modifier1;

        [InputControl(layout = "Button")]
        public int modifier2;

        [InputControl(layout = "Button")]
        public int modifier3;

        /// <summary>
        /// Holds a KeyboardModifierMask bit pattern taken from the composite's parameter string;
        /// any nonzero allowPlacementModifiers turns the tolerance on.
        /// </summary>
        public int modifierMask;
        public int allowPlacementModifiers;
        /// <summary>
        /// The latch and the press time that identifies the current press persist between reads.
        /// </summary>
        private bool _blockedUntilBindingRelease;
        private double _bindingPressTime = -1d;

        /// <summary>
        /// A release clears the latch, and a changed press time marks a new press and clears it
        /// too. The modifier checks then run, and a failure latches zero until the next release.
        /// Example: with mask Ctrl, holding Ctrl then pressing S returns S's value; pressing S
        /// first returns zero for that whole press even once Ctrl is added.
        /// </summary>
        public override float ReadValue(ref InputBindingCompositeContext context)
        {
            float value = context.ReadValue<float>(binding);
            if (value <= 0f)
            {
                _blockedUntilBindingRelease = false;
                return 0f;
            }

            double bindingPressTime = context.GetPressTime(binding);
            if (bindingPressTime != _bindingPressTime)
            {
                _bindingPressTime = bindingPressTime;
                _blockedUntilBindingRelease = false;
            }

            if (_blockedUntilBindingRelease)
            {
                return 0f;
            }

            if (!IsExactModifierState() ||
                !AreExpectedModifiersPressedFirst(ref context))
            {
                _blockedUntilBindingRelease = true;
                return 0f;
            }

            return value;
        }

        /// <summary>
        /// Magnitude equals the gated value, so actuation sees the same gating as ReadValue.
        /// </summary>
        public override float EvaluateMagnitude(
            ref InputBindingCompositeContext context)
        {
            return ReadValue(ref context);
        }

        /// <summary>
        /// Shift, Ctrl and Alt are read from the current keyboard, not from the composite parts;
        /// with no keyboard only a zero mask passes.
        /// </summary>
        private bool IsExactModifierState()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return modifierMask == 0;
            }

            KeyboardModifierMask currentModifiers = KeyboardModifierMask.None;
            if (keyboard.shiftKey.isPressed)
            {
                currentModifiers |= KeyboardModifierMask.Shift;
            }

            if (keyboard.ctrlKey.isPressed)
            {
                currentModifiers |= KeyboardModifierMask.Ctrl;
            }

            if (keyboard.altKey.isPressed)
            {
                currentModifiers |= KeyboardModifierMask.Alt;
            }

            KeyboardModifierMask activePlacementModifiers =
                allowPlacementModifiers != 0 ?
                PlayerAction.PlacementModifierInput
                    .GetActiveKeyboardModifierMask() :
                KeyboardModifierMask.None;
            return IsModifierMaskAllowed(
                currentModifiers,
                (KeyboardModifierMask)modifierMask,
                activePlacementModifiers);
        }

        /// <summary>
        /// Active placement modifiers that are not expected are masked out of current before an
        /// exact comparison. Example: current Shift|Ctrl, expected Ctrl, placement Shift: Shift
        /// &amp; ~Ctrl is Shift, current &amp; ~Shift is Ctrl, which equals expected, so true; with
        /// no placement modifiers the same keys fail.
        /// </summary>
        public static bool IsModifierMaskAllowed(
            KeyboardModifierMask current,
            KeyboardModifierMask expected,
            KeyboardModifierMask activePlacementModifiers)
        {
            KeyboardModifierMask extraModifiers =
                current & ~(activePlacementModifiers & ~expected);
            return extraModifiers == expected;
        }

        /// <summary>
        /// Only modifiers in the mask are checked, each against the main control's press time.
        /// </summary>
        private bool AreExpectedModifiersPressedFirst(
            ref InputBindingCompositeContext context)
        {
            KeyboardModifierMask expected =
                (KeyboardModifierMask)modifierMask;
            if (expected == KeyboardModifierMask.None)
            {
                return true;
            }

            double bindingPressTime = context.GetPressTime(binding);
            return IsPressedFirstIfExpected(
                    ref context,
                    expected,
                    KeyboardModifierMask.Shift,
                    modifier1,
                    bindingPressTime) &&
                IsPressedFirstIfExpected(
                    ref context,
                    expected,
                    KeyboardModifierMask.Ctrl,
                    modifier2,
                    bindingPressTime) &&
                IsPressedFirstIfExpected(
                    ref context,
                    expected,
                    KeyboardModifierMask.Alt,
                    modifier3,
                    bindingPressTime);
        }

        private static bool IsPressedFirstIfExpected(
            ref InputBindingCompositeContext context,
            KeyboardModifierMask expectedMask,
            KeyboardModifierMask targetMask,
            int modifierPart,
            double bindingPressTime)
        {
            if ((expectedMask & targetMask) == 0)
            {
                return true;
            }

            // Equal times count as pressed first, so a modifier and key registered at the same
            // timestamp pass.
            return context.GetPressTime(modifierPart) <= bindingPressTime;
        }
    }
}
