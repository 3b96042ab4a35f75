/*
 * Replaces action tags such as "<action/move>" in UI text with the name of the binding currently
 * configured. RemakeActionTagMappings builds the tag table and announces it on BindingsChanged.
 * Until it runs, the table is empty and conversion returns text unchanged. Keyboard-and-mouse
 * names are read through delegates on every conversion, but gamepad names are read once when the
 * table is built. So a gamepad binding change shows only after another remake. Conversion chooses
 * the gamepad or keyboard text from the current operate type, in plain or bracketed form.
 */
using Input;
using R3;
using System;
using UnityEngine;
using Utility.SaveData;

namespace Utility.StringFormatter
{
    /// <summary>
    /// @action/ のテキストタグを、現在有効なキーコンフィグの表示名に置き換えるクラス
    /// </summary>
    public static class ActionTagReplacer
    {
        /// <summary>
        /// One tag's replacement. The keyboard fields are delegates evaluated on each conversion,
        /// while the gamepad strings are fixed when the mapping is built.
        /// </summary>
        private sealed class ActionTagMapping
        {
            public string tag;
            public Func<string> keyboardAndMouseText;
            public Func<string> keyboardAndMouseBracketText;
            public string gamepadText;
            public string gamepadBracketText;
        }

        /// <summary>
        /// Emits once per remake, after the new array is assigned, so subscribers that re-convert
        /// see the new names.
        /// </summary>
        private static readonly Subject<Unit> BINDINGS_CHANGED = new();
        public static Observable<Unit> BindingsChanged => BINDINGS_CHANGED;

        /// <summary>
        /// Starts empty, so ConvertActionTag leaves every tag as written until the first remake.
        /// </summary>
        private static ActionTagMapping[] _sActionTagMappings = Array.Empty<ActionTagMapping>();

        /// <summary>
        /// タグマッピングを作成
        /// </summary>
        public static void RemakeActionTagMappings()
        {
            // The whole array is replaced in one assignment, so a conversion running at the same
            // time uses either the old table or the new one, never a mix. Move and select are
            // built by hand: move uses the stick check in GetGamepadMoveName, and select joins the
            // back and next gamepad names with "/".
            _sActionTagMappings = new[]
            {
                CreateMapping(
                    "<action/move>",
                    ZalraliaSaveDataAccessor.GetMoveActionName,
                    GetGamepadMoveName()),

                CreateMapping(
                    "<action/select>",
                    ZalraliaSaveDataAccessor.GetSelectComboName,
                    JoinAssignedNames(
                        GetGamepadActionName(GameActions.SelectBackAction),
                        GetGamepadActionName(GameActions.SelectNextAction))),
                CreateActionMapping("<action/rotateClockwise>", GameActions.RotateClockwiseAction),
                CreateActionMapping("<action/roll>", GameActions.RollAction),
                CreateActionMapping("<action/rotateAntiClockWise>", GameActions.AntiRotateClockwiseAction),
                CreateActionMapping("<action/selectBack>", GameActions.SelectBackAction),
                CreateActionMapping("<action/selectNext>", GameActions.SelectNextAction),
                CreateActionMapping("<action/mainAction>", GameActions.MainAction),
                CreateActionMapping("<action/meetingAdvance>", GameActions.MeetingAdvanceAction),
                CreateActionMapping("<action/meetingSkip>", GameActions.MeetingSkipAction),
                CreateActionMapping("<action/meetingBacklog>", GameActions.MeetingBacklogAction),
                CreateActionMapping("<action/connectLastExit>", GameActions.ConnectToLastTransporterExitAction),
                CreateActionMapping("<action/switchMode>", GameActions.SwitchModeAction),
                CreateActionMapping("<action/dropMomoko>", GameActions.DropMomokoAction),
                CreateActionMapping("<action/hold>", GameActions.ConfirmAction, "Hold"),
                CreateActionMapping("<action/holdClick>", GameActions.MainAction, "Hold"),
                CreateActionMapping("<action/drag>", GameActions.MainAction, "Drag", "Move"),
                CreateActionMapping("<action/subAction>", GameActions.SubAction),
                CreateActionMapping("<action/dragSub>", GameActions.SubAction, "Drag", "Move"),
                CreateActionMapping("<action/openMap>", GameActions.OpenMapAction),
                CreateActionMapping("<action/confirmAction>", GameActions.ConfirmAction),
                CreateActionMapping("<action/openPactHistory>", GameActions.OpenPactHistoryAction),
                CreateActionMapping("<action/sleep>", GameActions.SleepAction),
                CreateActionMapping("<action/pause>", GameActions.PauseAction),
                CreateActionMapping("<action/copy>", GameActions.CopyAction),
                CreateActionMapping("<action/paste>", GameActions.PasteAction),
                CreateActionMapping("<action_confirm>", GameActions.ConfirmAction)
            };
            // Notifies after the assignment so listeners read the new table.
            BINDINGS_CHANGED.OnNext(Unit.Default);
        }

        /// <summary>
        /// The lambda captures action, so the keyboard name is looked up again on every conversion.
        /// GetGamepadActionName runs once, here.
        /// </summary>
        private static ActionTagMapping CreateActionMapping(string tag, GameActions action, string suffix = "",
            string gamepadSuffix = null)
        {
            return CreateMapping(
                tag,
                () => ZalraliaSaveDataAccessor.GetActionName(action),
                GetGamepadActionName(action),
                suffix,
                gamepadSuffix);
        }

        private static ActionTagMapping CreateMapping(string tag, Func<string> keyboard, string gamepad,
            string suffix = "", string gamepadSuffix = null)
        {
            // A null gamepadSuffix reuses the keyboard suffix. The drag tags pass "Move", so the
            // keyboard gets "Drag" and the gamepad gets "Move".
            gamepadSuffix ??= suffix;
            // Example: gamepad "X" with suffix "Hold" gives "X+Hold".
            var gamepadBracketContent = AppendSuffix(gamepad, gamepadSuffix, spaced: false);

            return new ActionTagMapping
            {
                tag = tag,
                keyboardAndMouseText = () => AppendSuffix(keyboard(), suffix, spaced: false),
                keyboardAndMouseBracketText = () => FormatKeyboardBracket(keyboard(), suffix),
                gamepadText = gamepadBracketContent,
                gamepadBracketText = gamepad.StartsWith("<sprite=", StringComparison.Ordinal)
                    ? gamepadBracketContent
                    : Bracket(AppendSuffix(gamepad, gamepadSuffix, spaced: true))
            };
        }

        /// <summary>
        /// Example: ("Shift", "Drag") gives "[Shift]+[Drag]", ("Space", "Hold") gives "[Space +
        /// Hold]", and an empty name gives "" instead of a bare suffix.
        /// </summary>
        private static string FormatKeyboardBracket(string text, string suffix)
            => string.IsNullOrEmpty(text)
                ? string.Empty
                : suffix == "Drag"
                    ? Bracket(text) + "+[Drag]"
                    : Bracket(AppendSuffix(text, suffix, spaced: true));

        /// <summary>
        /// Returns the text unchanged, including null, when either part is empty. spaced picks " +
        /// " over "+".
        /// </summary>
        private static string AppendSuffix(string text, string suffix, bool spaced)
            => string.IsNullOrEmpty(text) || string.IsNullOrEmpty(suffix)
                ? text
                : text + (spaced ? " + " : "+") + suffix;

        /// <summary>
        /// Empty input gives "" rather than "[]".
        /// </summary>
        private static string Bracket(string text)
            => string.IsNullOrEmpty(text) ? string.Empty : $"[{text}]";

        /// <summary>
        /// Empty names are dropped before joining: ("A", "", "B") gives "A/B", and all empty gives
        /// "".
        /// </summary>
        private static string JoinAssignedNames(params string[] names)
            => string.Join("/", Array.FindAll(names, name => !string.IsNullOrEmpty(name)));

        /// <summary>
        /// Maps single-path bindings on three face buttons to fixed sprite tags, matching the path
        /// ending case-insensitively. Paths containing "," and any other button fall back to the
        /// configured display name. An unbound action gives "".
        /// </summary>
        private static string GetGamepadActionName(GameActions action)
        {
            var path = ZalraliaSaveDataAccessor.GetKeyConfigPath(action, UI.KeyConfigMode.Gamepad);
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (!path.Contains(","))
            {
                if (path.EndsWith("/buttonSouth", StringComparison.OrdinalIgnoreCase))
                    return "<sprite=35>";
                if (path.EndsWith("/buttonEast", StringComparison.OrdinalIgnoreCase))
                    return "<sprite=36>";
                if (path.EndsWith("/buttonNorth", StringComparison.OrdinalIgnoreCase))
                    return "<sprite=33>";
            }

            return ZalraliaSaveDataAccessor.GetKeyConfigName(action, UI.KeyConfigMode.Gamepad);
        }

        private static string GetGamepadMoveName()
        {
            // actions and suffixes are parallel arrays: index i of one matches index i of the
            // other.
            var actions = new[]
            {
                GameActions.UpMoveAction,
                GameActions.LeftMoveAction,
                GameActions.DownMoveAction,
                GameActions.RightMoveAction
            };
            var suffixes = new[]
            {
                "/leftStick/up",
                "/leftStick/left",
                "/leftStick/down",
                "/leftStick/right"
            };
            var names = new string[actions.Length];
            var stickBound = true;
            for (var i = 0; i < actions.Length; i++)
            {
                var path = ZalraliaSaveDataAccessor.GetKeyConfigPath(actions[i], UI.KeyConfigMode.Gamepad);
                // Any direction that is unbound, a comma path, or not the matching left-stick
                // direction clears stickBound for good. Only a full match shows "L-Stick".
                stickBound &= !string.IsNullOrEmpty(path)
                    && path.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)
                    && !path.Contains(",");
                // Names are collected even when the stick matches, because they are needed if a
                // later direction fails the check.
                names[i] = GetGamepadActionName(actions[i]);
            }

            // The fallback joins the up, left, down and right names in that order, skipping
            // unbound ones.
            return stickBound ? "L-Stick" : JoinAssignedNames(names);
        }


        private static string ConvertActionTagInternal(string inString, bool withBracket)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(inString))
            {
                return inString;
            }

            // タグの変換
            var isGamepadOperate = Scene.ZalraliaSceneManager.GetNowOperateType() ==
                                   Scene.ZalraliaSceneManager.OperateType.Gamepad;
            foreach (var mapping in _sActionTagMappings)
            {
                // The Contains check skips the Replace call for tags not present. Every occurrence
                // of a present tag is replaced.
                if (!inString.Contains(mapping.tag))
                    continue;

                var replacement = isGamepadOperate
                    ? withBracket ? mapping.gamepadBracketText : mapping.gamepadText
                    : withBracket
                        ? mapping.keyboardAndMouseBracketText()
                        : mapping.keyboardAndMouseText();

                // Only gamepad text is normalized. Keyboard text is inserted as the accessor
                // returns it.
                inString = inString.Replace(
                    mapping.tag,
                    isGamepadOperate ? NormalizeBindingDisplayText(replacement) : replacement);
            }

            return inString;
        }

        public static string ConvertActionTag(string inString)
        {
            return ConvertActionTagInternal(inString, false);
        }

        public static string ConvertActionTagWithBracket(string inString)
        {
            return ConvertActionTagInternal(inString, true);
        }

        /// <summary>
        /// Replacements run in order and ignore case. "Left Button" becomes "L- Click". "scroll/up"
        /// becomes "Wheel/up" and then "Wheel-up", which is why the "scroll" step must come before
        /// the "Wheel/" step.
        /// </summary>
        internal static string NormalizeBindingDisplayText(string bindingDisplayText)
            => bindingDisplayText
                .Replace("Left", "L-", StringComparison.OrdinalIgnoreCase)
                .Replace("Right", "R-", StringComparison.OrdinalIgnoreCase)
                .Replace("Button", "Click", StringComparison.OrdinalIgnoreCase)
                .Replace("scroll", "Wheel", StringComparison.OrdinalIgnoreCase)
                .Replace("Wheel/", "Wheel-", StringComparison.OrdinalIgnoreCase);
    }
}
