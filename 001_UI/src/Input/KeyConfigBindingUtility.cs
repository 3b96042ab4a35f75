/*
 * Helpers for building and classifying key-config bindings. They register the exact-modifier
 * composite, build its parameterised name and add bindings with all its parts. Paths in the
 * "/Keyboard/" style are rewritten to the "<Keyboard>/" layout style so every comparison works on
 * one form. Most classifiers normalize first and compare case-insensitively, and the modifier
 * lookup folds left, right and generic Shift, Ctrl and Alt paths into one KeyboardModifierMask
 * flag each.
 */
using System;
using UnityEngine.InputSystem;

namespace Input
{
    public static class KeyConfigBindingUtility
    {
        /// <summary>
        /// Three, the same as the modifier parts ExactKeyboardModifierComposite declares.
        /// </summary>
        public const int MaxModifierCount = 3;

        /// <summary>
        /// Registers only when the name is unknown or bound to another type, so it can run before
        /// every binding is added.
        /// </summary>
        public static void EnsureExactKeyboardModifierCompositeRegistered()
        {
            if (InputSystem.TryGetBindingComposite(
                    ExactKeyboardModifierComposite.CompositeName) !=
                typeof(ExactKeyboardModifierComposite))
            {
                InputSystem.RegisterBindingComposite<ExactKeyboardModifierComposite>(
                    ExactKeyboardModifierComposite.CompositeName);
            }
        }

        /// <summary>
        /// The parentheses carry parameters the Input System writes into the composite's public
        /// fields. Example: Ctrl with placement allowed gives
        /// "ExactKeyboardModifier(modifierMask=N,allowPlacementModifiers=1)", N being the Ctrl
        /// flag's integer value.
        /// </summary>
        public static string GetExactKeyboardModifierCompositeName(
            KeyboardModifierMask modifierMask,
            bool allowPlacementModifiers = false)
        {
            if (!allowPlacementModifiers)
            {
                return
                    $"{ExactKeyboardModifierComposite.CompositeName}" +
                    $"(modifierMask={(int)modifierMask})";
            }

            return
                $"{ExactKeyboardModifierComposite.CompositeName}" +
                $"(modifierMask={(int)modifierMask}," +
                "allowPlacementModifiers=1)";
        }

        /// <summary>
        /// All three modifier parts are added whatever the mask, because the composite checks press
        /// order only for flags in the mask; part names are matched to the composite's fields by
        /// the Input System. Bindings built here never allow placement modifiers.
        /// </summary>
        public static void AddExactKeyboardBinding(
            InputAction action,
            string mainPath,
            KeyboardModifierMask modifiers,
            string group = null)
        {
            EnsureExactKeyboardModifierCompositeRegistered();
            action.AddCompositeBinding(
                    GetExactKeyboardModifierCompositeName(modifiers))
                .With("Binding", mainPath, group)
                .With("Modifier1", "<Keyboard>/shift", group)
                .With("Modifier2", "<Keyboard>/ctrl", group)
                .With("Modifier3", "<Keyboard>/alt", group);
        }

        /// <summary>
        /// Null stays null; anything else is trimmed, and a leading "/Keyboard/", "/Mouse/" or
        /// "/Gamepad/" in any case becomes the layout form. Example: " /Keyboard/space " becomes
        /// "&lt;Keyboard&gt;/space". Other paths come back trimmed but otherwise unchanged.
        /// </summary>
        public static string NormalizeInputPath(string path)
        {
            if (path == null)
            {
                return null;
            }

            string trimmedPath = path.Trim();
            if (TryNormalizeDevicePath(
                    trimmedPath,
                    "/Keyboard/",
                    "<Keyboard>/",
                    out string keyboardPath))
            {
                return keyboardPath;
            }

            if (TryNormalizeDevicePath(
                    trimmedPath,
                    "/Mouse/",
                    "<Mouse>/",
                    out string mousePath))
            {
                return mousePath;
            }

            return TryNormalizeDevicePath(
                trimmedPath,
                "/Gamepad/",
                "<Gamepad>/",
                out string gamepadPath) ?
                gamepadPath :
                trimmedPath;
        }

        /// <summary>
        /// Folds side-specific modifiers onto the generic key, so "/Keyboard/leftCtrl" becomes
        /// "&lt;Keyboard&gt;/ctrl"; other paths come back only normalized.
        /// </summary>
        public static string NormalizeKeyboardModifierPath(string path)
        {
            string normalizedPath = NormalizeInputPath(path);
            if (!TryGetModifierMask(normalizedPath, out KeyboardModifierMask mask))
            {
                return normalizedPath;
            }

            return GetModifierPath(mask);
        }

        /// <summary>
        /// Null for any path that is not a recognised modifier.
        /// </summary>
        public static string GetModifierDisplayName(string path)
        {
            if (!TryGetModifierMask(path, out KeyboardModifierMask mask))
            {
                return null;
            }

            return mask switch
            {
                KeyboardModifierMask.Shift => "Shift",
                KeyboardModifierMask.Ctrl => "Ctrl",
                KeyboardModifierMask.Alt => "Alt",
                _ => null
            };
        }

        public static bool IsKeyboardModifierPath(string path)
        {
            return TryGetModifierMask(path, out _);
        }

        public static bool IsKeyboardPath(string path)
        {
            string normalizedPath = NormalizeInputPath(path);
            return !string.IsNullOrEmpty(normalizedPath) &&
                normalizedPath.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMousePath(string path)
        {
            string normalizedPath = NormalizeInputPath(path);
            return !string.IsNullOrEmpty(normalizedPath) &&
                normalizedPath.StartsWith("<Mouse>/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only SwitchScreenModeAction rejects mouse paths; every other action accepts any path.
        /// </summary>
        public static bool CanAssignKeyboardInput(GameActions gameAction, string path)
        {
            return gameAction != GameActions.SwitchScreenModeAction || !IsMousePath(path);
        }

        /// <summary>
        /// Accepts any keyboard path plus the listed mouse buttons and scroll directions; every
        /// other mouse control returns false.
        /// </summary>
        public static bool CanUseExactKeyboardModifierComposite(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string normalizedPath = NormalizeInputPath(path).ToLowerInvariant();
            return IsKeyboardPath(path) ||
                normalizedPath == "<mouse>/leftbutton" ||
                normalizedPath == "<mouse>/rightbutton" ||
                normalizedPath == "<mouse>/middlebutton" ||
                normalizedPath == "<mouse>/forwardbutton" ||
                normalizedPath == "<mouse>/backbutton" ||
                normalizedPath == "<mouse>/scroll/up" ||
                normalizedPath == "<mouse>/scroll/down";
        }

        /// <summary>
        /// Blank or whitespace paths fail. The match is exact against the lower-cased normalized
        /// path, so a path with extra segments does not count as a modifier.
        /// </summary>
        public static bool TryGetModifierMask(string path, out KeyboardModifierMask mask)
        {
            mask = KeyboardModifierMask.None;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string normalizedPath = NormalizeInputPath(path).ToLowerInvariant();
            switch (normalizedPath)
            {
                case "<keyboard>/shift":
                case "<keyboard>/leftshift":
                case "<keyboard>/rightshift":
                    mask = KeyboardModifierMask.Shift;
                    return true;
                case "<keyboard>/ctrl":
                case "<keyboard>/control":
                case "<keyboard>/leftctrl":
                case "<keyboard>/rightctrl":
                case "<keyboard>/leftcontrol":
                case "<keyboard>/rightcontrol":
                    mask = KeyboardModifierMask.Ctrl;
                    return true;
                case "<keyboard>/alt":
                case "<keyboard>/leftalt":
                case "<keyboard>/rightalt":
                    mask = KeyboardModifierMask.Alt;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// TryGetModifierMask yields only single flags, so NormalizeKeyboardModifierPath always
        /// hits one of the three named arms.
        /// </summary>
        private static string GetModifierPath(KeyboardModifierMask mask)
        {
            return mask switch
            {
                KeyboardModifierMask.Shift => "<Keyboard>/shift",
                KeyboardModifierMask.Ctrl => "<Keyboard>/ctrl",
                KeyboardModifierMask.Alt => "<Keyboard>/alt",
                _ => ""
            };
        }

        /// <summary>
        /// The prefix is matched case-insensitively and the rest of the path is kept as written.
        /// </summary>
        private static bool TryNormalizeDevicePath(
            string path,
            string sourcePrefix,
            string destinationPrefix,
            out string normalizedPath)
        {
            if (path.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                normalizedPath =
                    destinationPrefix + path.Substring(sourcePrefix.Length);
                return true;
            }

            normalizedPath = null;
            return false;
        }
    }
}
