/*
 * Holds the save-format key records, the default keyboard and gamepad binding for each game
 * action, and the code that rebuilds an InputAction into fixed binding slots and writes changed
 * paths back as overrides. ConfiguredBindingLayout adds either two 2DVector composites or a
 * repeated group of keyboard and gamepad bindings to an action, and keeps each binding's id and
 * path in a BindingSlot. Refresh reads those paths again by id. MapProjection collects only the
 * slot paths that differ and loads them into the map as one JSON override batch. It updates the
 * cached slot paths only after that load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;
using Input;

namespace Utility.SaveData
{
	//保存用
    [Serializable]
	[Preserve]
    public struct KeyConfigSaveDataV1
    {
	    public string keyPath;
	    public string keyName;

	    public KeyConfigSaveDataV1(string keyPath, string keyName)
	    {
		    this.keyPath = keyPath;
		    this.keyName = keyName;
	    }
    }
    
    //ゲーム内部でのデータ形式
    public partial record GameData
    {
	    /// <summary>
	    /// ConditionalWeakTable keys layouts by action without keeping an action alive, so an entry
	    /// goes away once its InputAction is collected.
	    /// </summary>
	    private static readonly ConditionalWeakTable<InputAction, ConfiguredBindingLayout> BINDING_LAYOUTS = new();
	    /// <summary>
	    /// Every Difficulty value, sorted ascending by its underlying int whatever the declaration
	    /// order.
	    /// </summary>
	    private static readonly GameState.Difficulty[] DifficultyOrder = Enum.GetValues(typeof(GameState.Difficulty)).Cast<GameState.Difficulty>().OrderBy(difficulty => (int)difficulty).ToArray();
	    /// <summary>
	    /// Maps each older perk id to the id that replaces it.
	    /// </summary>
	    private static readonly IReadOnlyDictionary<string, string> LEGACY_PERK_ID_MIGRATIONS = new Dictionary<string, string>
	    {
		    {"UnlockUpgradeSupply", "AddInitialConveyorSupply"},
		    {"UnlockSmelterItemParams", "UnlockSmelterModifierInitialRecipe"},
		    {"UnlockCrafterItemParams", "UnlockCrafterModifierInitialRecipe"},
		    {"AddInitiaTransporter", "AddInitialTransporter"}
	    };

	    /// <summary>
	    /// Several actions share a default key: R for AntiRotateClockwise and Roll, Shift for four
	    /// actions, Ctrl for three. SwitchScreenMode stores two comma-separated paths under the
	    /// single display name "Alt + Enter".
	    /// </summary>
	    private static readonly KeyConfigDefinition[] KEYBOARD_KEY_CONFIG_DEFINITIONS =
	    {
		    new(GameActions.MainAction, "<Mouse>/leftButton", "LeftButton"),
		    new(GameActions.SubAction, "<Mouse>/rightButton", "RightButton"),
		    new(GameActions.UpMoveAction, "<Keyboard>/w", "W"),
		    new(GameActions.DownMoveAction, "<Keyboard>/s", "S"),
		    new(GameActions.LeftMoveAction, "<Keyboard>/a", "A"),
		    new(GameActions.RightMoveAction, "<Keyboard>/d", "D"),
		    new(GameActions.PauseAction, "<Keyboard>/space", "Space"),
		    new(GameActions.SleepAction, "<Keyboard>/z", "Z"),
		    new(GameActions.SelectBackAction, "<Mouse>/scroll/up", "scroll/up"),
		    new(GameActions.SelectNextAction, "<Mouse>/scroll/down", "scroll/down"),
		    new(GameActions.RotateClockwiseAction, "<Keyboard>/t", "T"),
		    new(GameActions.AntiRotateClockwiseAction, "<Keyboard>/r", "R"),
		    new(GameActions.RollAction, "<Keyboard>/r", "R"),
		    new(GameActions.SuppressSnapAction, "<Keyboard>/shift", "Shift"),
		    new(GameActions.SuppressConveyorDragAction, "<Keyboard>/shift", "Shift"),
		    new(GameActions.StraightPlacementAction, "<Keyboard>/shift", "Shift"),
		    new(GameActions.SwitchOverwriteAction, "<Keyboard>/ctrl", "Ctrl"),
		    new(GameActions.ConnectToLastTransporterExitAction, "<Keyboard>/ctrl", "Ctrl"),
		    new(GameActions.SwitchModeAction, "<Keyboard>/tab", "Tab"),
		    new(GameActions.DropMomokoAction, "<Keyboard>/f", "F"),
		    new(GameActions.SwitchScreenModeAction, "<Keyboard>/enter,<Keyboard>/alt", "Alt + Enter"),
		    new(GameActions.ShowConveyorFlowAction, "<Keyboard>/shift", "Shift"),
		    new(GameActions.CancelAction, "<Keyboard>/x", "X"),
		    new(GameActions.CancelSubAction, "<Keyboard>/escape", "Escape"),
		    new(GameActions.ConfirmAction, "<Keyboard>/f", "F"),
		    new(GameActions.OpenPactHistoryAction, "<Keyboard>/c", "C"),
		    new(GameActions.OpenMapAction, "<Keyboard>/m", "M"),
		    new(GameActions.EncyclopediaAction, "<Keyboard>/b", "B"),
		    new(GameActions.OpenStatsAction, "<Keyboard>/v", "V"),
		    new(GameActions.ToggleMapTabAction, "<Keyboard>/f1", "F1"),
		    new(GameActions.ToggleAssetsTabAction, "<Keyboard>/f2", "F2"),
		    new(GameActions.ToggleReservedTabAction, "<Keyboard>/f3", "F3"),
		    new(GameActions.ToggleHintsTabAction, "<Keyboard>/f4", "F4"),
		    new(GameActions.MeetingAdvanceAction, "<Mouse>/leftButton", "LeftButton"),
		    new(GameActions.MeetingSkipAction, "<Keyboard>/ctrl", "Ctrl"),
		    new(GameActions.MeetingBacklogAction, "<Mouse>/scroll/up", "scroll/up"),
		    new(GameActions.CopyAction, "<Keyboard>/q", "Q"),
		    new(GameActions.PasteAction, "<Keyboard>/e", "E"),
		    new(GameActions.DigitOneAction, "<Keyboard>/1", "1"),
		    new(GameActions.DigitTwoAction, "<Keyboard>/2", "2"),
		    new(GameActions.DigitThreeAction, "<Keyboard>/3", "3"),
		    new(GameActions.DigitFourAction, "<Keyboard>/4", "4"),
		    new(GameActions.DigitFiveAction, "<Keyboard>/5", "5"),
		    new(GameActions.DigitSixAction, "<Keyboard>/6", "6"),
		    new(GameActions.DigitSevenAction, "<Keyboard>/7", "7"),
		    new(GameActions.DigitEightAction, "<Keyboard>/8", "8"),
		    new(GameActions.DigitNineAction, "<Keyboard>/9", "9"),
		    new(GameActions.DigitZeroAction, "<Keyboard>/0", "0"),
		    new(GameActions.DigitEx1Action, "<Keyboard>/minus", "minus")
	    };

	    /// <summary>
	    /// Covers the same actions as the keyboard table, though Roll comes before
	    /// AntiRotateClockwise here; many entries carry an empty path and name.
	    /// </summary>
	    private static readonly KeyConfigDefinition[] GAMEPAD_KEY_CONFIG_DEFINITIONS =
	    {
		    new(GameActions.MainAction, "<Gamepad>/buttonSouth", "A"),
		    new(GameActions.SubAction, "<Gamepad>/buttonEast", "B"),
		    new(GameActions.UpMoveAction, "<Gamepad>/leftStick/up", "LS-Up"),
		    new(GameActions.DownMoveAction, "<Gamepad>/leftStick/down", "LS-Down"),
		    new(GameActions.LeftMoveAction, "<Gamepad>/leftStick/left", "LS-Left"),
		    new(GameActions.RightMoveAction, "<Gamepad>/leftStick/right", "LS-Right"),
		    new(GameActions.PauseAction, "<Gamepad>/buttonWest", "X"),
		    new(GameActions.SleepAction, "<Gamepad>/leftStickButton", "L3"),
		    new(GameActions.SelectBackAction, "<Gamepad>/leftShoulder", "LB"),
		    new(GameActions.SelectNextAction, "<Gamepad>/rightShoulder", "RB"),
		    new(GameActions.RotateClockwiseAction, "<Gamepad>/rightTrigger", "RT"),
		    new(GameActions.RollAction, "<Gamepad>/rightTrigger", "RT"),
		    new(GameActions.AntiRotateClockwiseAction, "", ""),
		    new(GameActions.SuppressSnapAction, "", ""),
		    new(GameActions.SuppressConveyorDragAction, "", ""),
		    new(GameActions.StraightPlacementAction, "", ""),
		    new(GameActions.SwitchOverwriteAction, "", ""),
		    new(GameActions.ConnectToLastTransporterExitAction, "", ""),
		    new(GameActions.SwitchModeAction, "", ""),
		    new(GameActions.DropMomokoAction, "", ""),
		    new(GameActions.SwitchScreenModeAction, "", ""),
		    new(GameActions.ShowConveyorFlowAction, "", ""),
		    new(GameActions.CancelAction, "<Gamepad>/buttonEast", "B"),
		    new(GameActions.CancelSubAction, "<Gamepad>/select", "Select"),
		    new(GameActions.ConfirmAction, "<Gamepad>/buttonSouth", "A"),
		    new(GameActions.OpenPactHistoryAction, "", ""),
		    new(GameActions.OpenMapAction, "<Gamepad>/buttonNorth", "Y"),
		    new(GameActions.EncyclopediaAction, "", ""),
		    new(GameActions.OpenStatsAction, "", ""),
		    new(GameActions.ToggleMapTabAction, "", ""),
		    new(GameActions.ToggleAssetsTabAction, "", ""),
		    new(GameActions.ToggleReservedTabAction, "", ""),
		    new(GameActions.ToggleHintsTabAction, "", ""),
		    new(GameActions.MeetingAdvanceAction, "<Gamepad>/buttonSouth", "A"),
		    new(GameActions.MeetingSkipAction, "", ""),
		    new(GameActions.MeetingBacklogAction, "", ""),
		    new(GameActions.CopyAction, "<Gamepad>/dpad/up", "DPad-Up"),
		    new(GameActions.PasteAction, "<Gamepad>/dpad/down", "DPad-Down"),
		    new(GameActions.DigitOneAction, "", ""),
		    new(GameActions.DigitTwoAction, "", ""),
		    new(GameActions.DigitThreeAction, "", ""),
		    new(GameActions.DigitFourAction, "", ""),
		    new(GameActions.DigitFiveAction, "", ""),
		    new(GameActions.DigitSixAction, "", ""),
		    new(GameActions.DigitSevenAction, "", ""),
		    new(GameActions.DigitEightAction, "", ""),
		    new(GameActions.DigitNineAction, "", ""),
		    new(GameActions.DigitZeroAction, "", ""),
		    new(GameActions.DigitEx1Action, "", "")
	    };

	    /// <summary>
	    /// Same two fields as KeyConfigSaveDataV1, but nested inside GameData.
	    /// </summary>
	    [Serializable]
	    public struct KeyConfigData
	    {
		    public string keyPath;
		    public string keyName;

		    public KeyConfigData(string keyPath, string keyName)
		    {
			    this.keyPath = keyPath;
			    this.keyName = keyName;
		    }
	    }

	    /// <summary>
	    /// Pairs one action with the path and display name that the tables above give it as its
	    /// default.
	    /// </summary>
	    private readonly struct KeyConfigDefinition
	    {
		    public readonly GameActions gameAction;
		    public readonly string defaultKeyPath;
		    public readonly string defaultKeyName;

		    public KeyConfigDefinition(GameActions gameAction, string defaultKeyPath, string defaultKeyName)
		    {
			    this.gameAction = gameAction;
			    this.defaultKeyPath = defaultKeyPath;
			    this.defaultKeyName = defaultKeyName;
		    }
	    }

	    /// <summary>
	    /// Tracks one binding by its id. Path follows the binding's current effective path, while
	    /// DefaultPath keeps the value read at construction.
	    /// </summary>
	    private sealed class BindingSlot
	    {
		    public Guid Id;
		    public string Path;
		    public readonly string DefaultPath;

		    public BindingSlot(InputBinding binding)
		    {
			    Id = binding.id;
			    // effectivePath includes any override already applied, so DefaultPath is whatever
			    // the binding resolved to when the slot was made.
			    Path = DefaultPath = binding.effectivePath;
		    }
	    }

	    private sealed class ConfiguredBindingLayout
	    {
		    public readonly List<BindingSlot[]> Inputs = new();
		    public BindingSlot[] Movement;

		    /// <summary>
		    /// When move is true, count is ignored and only Movement is filled; otherwise Inputs
		    /// gets count slot arrays and Movement stays null.
		    /// </summary>
		    public ConfiguredBindingLayout(InputAction action, int count, bool move)
		    {
			    ClearAllBindings(action);

			    if (move)
			    {
				    // Keyboard composite: each of the four parts is in the "Keyboard" group and
				    // starts with an empty path.
				    action.AddCompositeBinding("2DVector")
					    .With("Up", "", "Keyboard")
					    .With("Down", "", "Keyboard")
					    .With("Left", "", "Keyboard")
					    .With("Right", "", "Keyboard");
				    // Gamepad composite: it passes mode=2 to the composite, unlike the keyboard
				    // one, and puts its parts in the "Gamepad" group.
				    action.AddCompositeBinding("2DVector(mode=2)")
					    .With("Up", "", "Gamepad")
					    .With("Down", "", "Gamepad")
					    .With("Left", "", "Gamepad")
					    .With("Right", "", "Gamepad");
				    // action.bindings lists the composite entries themselves as well as their
				    // parts, so Movement holds a slot for each of them too.
				    Movement = action.bindings.Select(binding => new BindingSlot(binding)).ToArray();
				    return;
			    }

			    for (var i = 0; i < count; i++)
			    {
				    // Binding count before this block is added, so Skip(first) below captures only
				    // this iteration's bindings.
				    var first = action.bindings.Count;
				    action.AddBinding("").WithGroup("Keyboard");
				    // The helper's bindings land inside this block, however many it adds.
				    KeyConfigBindingUtility.AddExactKeyboardBinding(action, "", KeyboardModifierMask.None, "Keyboard");
				    action.AddCompositeBinding("OneModifier")
					    .With("Binding", "", "Keyboard")
					    .With("Modifier", "", "Keyboard");
				    action.AddBinding("").WithGroup("Gamepad");
				    action.AddCompositeBinding("OneModifier")
					    .With("Binding", "", "Gamepad")
					    .With("Modifier", "", "Gamepad");
				    // Each Inputs entry is one block: plain keyboard, exact keyboard, keyboard
				    // modifier composite, plain gamepad and gamepad modifier composite, in that
				    // order.
				    Inputs.Add(action.bindings.Skip(first).Select(binding => new BindingSlot(binding)).ToArray());
			    }
		    }

		    public bool Refresh(InputAction action)
		    {
			    // Movement takes precedence, which matches the constructor filling only one of the
			    // two.
			    var slots = Movement ?? Inputs.SelectMany(input => input).ToArray();
			    var bindings = action.bindings;
			    foreach (var slot in slots)
			    {
				    var matched = false;
				    foreach (var binding in bindings)
				    {
					    // Bindings are matched by id rather than position, so reordering bindings
					    // does not misassign paths.
					    if (binding.id != slot.Id)
						    continue;
					    slot.Path = binding.effectivePath;
					    matched = true;
					    break;
				    }

				    // Returns at the first slot whose id is gone; slots already visited keep their
				    // new paths and later ones stay unchanged.
				    if (!matched)
					    return false;
			    }

			    return true;
		    }
	    }

	    /// <summary>
	    /// Serialized to JSON in the layout LoadBindingOverridesFromJson reads: a "bindings" list
	    /// of action, id, path, interactions and processors.
	    /// </summary>
	    [Serializable]
	    private sealed class BindingOverrideBatch
	    {
		    public List<BindingOverrideEntry> bindings = new();
	    }

	    [Serializable]
	    private sealed class BindingOverrideEntry
	    {
		    public string action;
		    public string id;
		    public string path;
		    /// <summary>
		    /// Set never assigns these two fields, so each entry sends the literal text "null" for
		    /// both.
		    /// </summary>
		    public string interactions = "null";
		    public string processors = "null";
	    }

	    /// <summary>
	    /// Batches path changes for a single action map so they reach the input system in one load.
	    /// </summary>
	    private sealed class MapProjection
	    {
		    public readonly BindingOverrideBatch Batch = new();
		    public readonly List<(BindingSlot slot, string path)> Changes = new();

		    public void Set(InputAction action, BindingSlot slot, string path)
		    {
			    // Null is treated as an empty path, so a slot whose path is "" counts as already
			    // matching a null request.
			    path ??= "";
			    // Unchanged paths add nothing; setting "<Keyboard>/w" on a slot already at
			    // "<Keyboard>/w" leaves Batch and Changes as they were.
			    if (slot.Path == path)
				    return;

			    // The slot's Guid is written as a string so the loader can find the binding by id.
			    Batch.bindings.Add(new BindingOverrideEntry {action = action.name, id = slot.Id.ToString(), path = path});
			    Changes.Add((slot, path));
		    }

		    public void Apply(InputActionMap map)
		    {
			    // With no pending changes the map is left untouched and no JSON is produced.
			    if (Changes.Count == 0)
				    return;

			    // Passing false for removeExisting keeps overrides that are already on the map and
			    // only adds or replaces the ones listed.
			    map.LoadBindingOverridesFromJson(JsonConvert.SerializeObject(Batch), false);
			    // Cached paths change only after the load returns, so if loading throws the slots
			    // still show the previous paths.
			    foreach (var (slot, path) in Changes)
				    slot.Path = path;
		    }
	    }
    }
}
