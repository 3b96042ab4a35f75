/*
 * Builds and runs the encyclopedia's patron and rarity filters. The constructor clones one patron
 * button for each Patron value except Undefined and one rarity toggle for each RarityDisplayOrder
 * entry. It then applies the initial selection and only after that wires navigation, which needs
 * every clone to exist. Clicks and toggles update the two selection sets and raise the changed
 * callback, after which the owner reads SelectedPatrons and SelectedRarities. Arrow moves go
 * through PactFilterNavigation to index-based handlers that walk the patron grid, drop into the
 * rarity column and hand focus to the pact list at the side edges.
 */
namespace UI.Encyclopedia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BaseSystem;
    using Sounds;
    using UI.Interaction;
    using UI.Perk;
    using UI.SelectableWindow.Cell;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Utility.Localization;
    internal sealed partial class PactEncyclopediaFilterController : IDisposable
    {
        private readonly UIInputOwner _generationOwner;
        private readonly RectTransform _patronContainer;
        private readonly GridLayoutGroup _patronLayout;
        private readonly PerkPatronHotbarButtonBase _patronTemplate;
        private readonly RectTransform _rarityContainer;
        private readonly ToggleCell _rarityTemplate;
        private readonly Action _changed;
        private readonly Func<bool> _focusFirstPact;
        /// <summary>
        /// These dictionaries hold the runtime clones that Dispose destroys; the hidden templates
        /// are not destroyed here.
        /// </summary>
        private readonly Dictionary<Patron, PerkPatronHotbarButtonBase> _patronButtons = new Dictionary<Patron, PerkPatronHotbarButtonBase>();
        private readonly Dictionary<Rarity, ToggleCell> _rarityToggles = new Dictionary<Rarity, ToggleCell>();
        private readonly HashSet<Patron> _selectedPatrons = new HashSet<Patron>();
        private readonly HashSet<Rarity> _selectedRarities = new HashSet<Rarity>();

        public PactEncyclopediaFilterController(UIInputOwner generationOwner, RectTransform patronContainer, GridLayoutGroup patronLayout, PerkPatronHotbarButtonBase patronTemplate, RectTransform rarityContainer, ToggleCell rarityTemplate, Action changed, Func<bool> focusFirstPact)
        {
            _generationOwner = generationOwner ?? throw new ArgumentNullException(nameof(generationOwner));
            _patronContainer = patronContainer;
            _patronLayout = patronLayout;
            _patronTemplate = patronTemplate;
            _rarityContainer = rarityContainer;
            _rarityTemplate = rarityTemplate;
            _changed = changed;
            _focusFirstPact = focusFirstPact;
            this.CreatePatronButtons();
            this.CreateRarityToggles();
            this.ApplyInitialSelection();
            this.RefreshNavigation();
        }

        public IReadOnlyCollection<Patron> SelectedPatrons
        {
            get { return this._selectedPatrons; }
        }

        public IReadOnlyCollection<Rarity> SelectedRarities
        {
            get { return this._selectedRarities; }
        }

        public void FocusGehenna()
        {
            // Falls back to the first interactable button in dictionary order when Gehenna is
            // missing or not interactable; if no button is interactable, focus is unchanged.
            if (this._patronButtons.TryGetValue(Patron.Gehenna, out var gehenna) && gehenna.Button.interactable)
            {
                gehenna.Button.Select();
                return;
            }

            this._patronButtons.Values.FirstOrDefault(button => button.Button.interactable)?.Button.Select();
        }

        public void Dispose()
        {
            foreach (var button in this._patronButtons.Values)
            {
                DestroyRuntime(button.gameObject);
            }

            foreach (var toggle in this._rarityToggles.Values)
            {
                DestroyRuntime(toggle.gameObject);
            }

            this._patronButtons.Clear();
            this._rarityToggles.Clear();
            this._selectedPatrons.Clear();
            this._selectedRarities.Clear();
        }

        private void CreatePatronButtons()
        {
            // The template is hidden so that only the clones show in the container.
            this._patronTemplate.gameObject.SetActive(false);
            foreach (Patron patron in Enum.GetValues(typeof(Patron)))
            {
                if (patron == Patron.Undefined)
                {
                    continue;
                }

                var button = UIInputFactory.Create<PerkPatronHotbarButtonBase>(this._generationOwner, this._patronTemplate, this._patronContainer, false);
                button.gameObject.name = $"PatronFilter_{patron}";
                button.Initialize(patron, this.HandlePatronSelected);
                button.gameObject.AddComponent<PactFilterNavigation>();
                button.gameObject.SetActive(true);
                this._patronButtons.Add(patron, button);
            }
        }

        private void CreateRarityToggles()
        {
            this._rarityTemplate.gameObject.SetActive(false);
            foreach (var rarity in PactEncyclopediaDataSource.RarityDisplayOrder)
            {
                var toggle = UIInputFactory.Create<ToggleCell>(this._generationOwner, this._rarityTemplate, this._rarityContainer, false);
                toggle.gameObject.name = $"RarityFilter_{rarity}";
                // Skip is labelled with the "Other" key; the other rarities use their enum name as
                // the key.
                var localizationKey = rarity == Rarity.Skip ? "Other" : rarity.ToString();
                toggle.Initialize(true, LocalizedTextGetter.GetMessageData(localizationKey), isOn => this.HandleRarityChanged(rarity, isOn));
                toggle.gameObject.AddComponent<PactFilterNavigation>();
                toggle.gameObject.SetActive(true);
                this._rarityToggles.Add(rarity, toggle);
            }
        }

        private void ApplyInitialSelection()
        {
            // Gehenna is always selected at start, plus each saved patron that is in
            // CAN_CONTACT_PATRONS; Undefined is skipped and repeats are absorbed by the set.
            this._selectedPatrons.Add(Patron.Gehenna);
            var savedPatrons = Utility.SaveData.ZalraliaSaveDataAccessor.GetPatrons() ?? Array.Empty<Patron>();
            foreach (var patron in savedPatrons)
            {
                if (patron != Patron.Undefined && Patrons.CAN_CONTACT_PATRONS.Contains(patron))
                {
                    this._selectedPatrons.Add(patron);
                }
            }

            foreach (var pair in this._patronButtons)
            {
                // Each button is told whether its patron is in the set.
                pair.Value.Select(this._selectedPatrons.Contains(pair.Key));
            }

            foreach (var rarity in PactEncyclopediaDataSource.RarityDisplayOrder)
            {
                this._selectedRarities.Add(rarity);
                // Set without notification, so building the toggles neither calls
                // HandleRarityChanged nor raises the changed callback during construction.
                this._rarityToggles[rarity].SetIsOnWithoutNotify(true);
            }
        }

        private void HandlePatronSelected(Patron patron)
        {
            // Each click toggles membership, so the set can become empty; the data source's Filter
            // then returns no entries.
            if (this._selectedPatrons.Contains(patron))
            {
                this._selectedPatrons.Remove(patron);
            }
            else
            {
                this._selectedPatrons.Add(patron);
            }

            // Every button is refreshed, not just the clicked one, so all button states stay in
            // step with the set.
            foreach (var pair in this._patronButtons)
            {
                pair.Value.Select(this._selectedPatrons.Contains(pair.Key));
            }

            this._changed?.Invoke();
        }

        private void HandleRarityChanged(Rarity rarity, bool selected)
        {
            if (selected)
            {
                this._selectedRarities.Add(rarity);
            }
            else
            {
                this._selectedRarities.Remove(rarity);
            }

            this._changed?.Invoke();
        }

        /// <summary>
        /// Wires every filter clone's PactFilterNavigation to its index: patrons in button order,
        /// rarities in display order, so moves follow the layout instead of Unity's automatic
        /// navigation.
        /// </summary>
        public void RefreshNavigation()
        {
            // The lambdas below capture these arrays, so they hold the clones that exist at the
            // time of this call; calling this again rebuilds them.
            var patrons = this._patronButtons.Values.Select(button => button.Button).ToArray();
            var rarities = PactEncyclopediaDataSource.RarityDisplayOrder
                .Select(rarity => this._rarityToggles[rarity].Toggle)
                .ToArray();
            var patronIndex = 0;
            foreach (var button in this._patronButtons.Values)
            {
                // Copied into a fresh local on each pass so each lambda keeps its own index rather
                // than the final counter value.
                var index = patronIndex++;
                button.GetComponent<PactFilterNavigation>().Configure(direction => this.HandlePatronMove(index, patrons, rarities, direction));
            }

            var rarityIndex = 0;
            foreach (var rarity in PactEncyclopediaDataSource.RarityDisplayOrder)
            {
                var index = rarityIndex++;
                this._rarityToggles[rarity].GetComponent<PactFilterNavigation>().Configure(direction => this.HandleRarityMove(index, patrons, rarities, direction));
            }
        }

        private void HandlePatronMove(int index, IReadOnlyList<Button> patrons, IReadOnlyList<Toggle> rarities, MoveDirection direction)
        {
            // constraintCount is used as the column count; clamping it to 1 avoids a modulo by
            // zero. Example with 4 columns and 10 buttons: Down from 5 goes to 9, Down from 7
            // targets 11 and falls to the first rarity toggle, Left from 4 and Right from 9 move
            // focus to the pact list, and Up from 2 targets -2 and selects nothing.
            var columns = Mathf.Max(1, this._patronLayout.constraintCount);
            var next = direction switch
            {
                MoveDirection.Left => index - 1,
                MoveDirection.Right => index + 1,
                MoveDirection.Up => index - columns,
                MoveDirection.Down => index + columns,
                _ => -1
            };
            var outgoingFromLeftEdge = index % columns == 0 && direction == MoveDirection.Left;
            // The last button counts as a right edge even in a partly filled row, so Right from it
            // also leaves for the pact list.
            var outgoingFromRightEdge = (index % columns == columns - 1 || index == patrons.Count - 1) && direction == MoveDirection.Right;
            if (outgoingFromLeftEdge || outgoingFromRightEdge)
            {
                this._focusFirstPact();
                return;
            }

            if (direction == MoveDirection.Down && next >= patrons.Count)
            {
                if (rarities.Count > 0)
                {
                    rarities[0].Select();
                }
                return;
            }

            // Left and Up search backwards, Right and Down forwards, one index at a time, so Up
            // from 6 with 4 columns tries 2, then 1, then 0 until one is interactable.
            SelectNearestInteractable(patrons, next, direction == MoveDirection.Left || direction == MoveDirection.Up ? -1 : 1);
        }

        private void HandleRarityMove(int index, IReadOnlyList<Button> patrons, IReadOnlyList<Toggle> rarities, MoveDirection direction)
        {
            // The rarity toggles form a single column, so both Left and Right hand focus to the
            // pact list.
            if (direction == MoveDirection.Left || direction == MoveDirection.Right)
            {
                this._focusFirstPact();
                return;
            }

            if (direction == MoveDirection.Up && index == 0)
            {
                // Up from the first toggle returns to the last interactable patron button,
                // searching backwards.
                SelectNearestInteractable(patrons, patrons.Count - 1, -1);
                return;
            }

            var next = direction == MoveDirection.Up
                ? index - 1
                : index + 1;
            // Down from the last toggle has no target and leaves focus unchanged.
            if (next >= 0 && next < rarities.Count)
            {
                rarities[next].Select();
            }
        }

        private static void SelectNearestInteractable(IReadOnlyList<Button> buttons, int index, int step)
        {
            // Stops at either end of the list; if no button in that direction is interactable,
            // focus stays where it is.
            for (var candidate = index; candidate >= 0 && candidate < buttons.Count; candidate += step)
            {
                if (buttons[candidate].interactable)
                {
                    buttons[candidate].Select();
                    return;
                }
            }
        }

        private static void DestroyRuntime(GameObject instance)
        {
            if (!instance)
            {
                return;
            }

            // Destroy is deferred and allowed only in play mode, so teardown in edit mode uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(instance);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(instance);
            }
        }
    }

    /// <summary>
    /// Attached to every filter clone; it turns Unity move events into calls to the handler set by
    /// Configure.
    /// </summary>
    internal sealed class PactFilterNavigation : MonoBehaviour, IMoveHandler
    {
        private Action<MoveDirection> _move;

        public void Configure(Action<MoveDirection> move)
        {
            this._move = move;
            if (this.TryGetComponent<Selectable>(out var selectable))
            {
                var navigation = selectable.navigation;
                // Automatic navigation is switched off so Unity does not also move focus alongside
                // the custom handler.
                navigation.mode = Navigation.Mode.None;
                selectable.navigation = navigation;
            }
        }

        public void OnMove(AxisEventData eventData)
        {
            // Before Configure runs, moves are ignored.
            this._move?.Invoke(eventData.moveDir);
        }
    }
}
