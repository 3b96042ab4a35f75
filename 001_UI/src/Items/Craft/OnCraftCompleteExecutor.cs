/*
 * Scene component that passes each finished craft to the registered IOnCraftComplete handlers and
 * then publishes it on OnCraftCompleted, alongside a separate stream for recipe commands. Both
 * entry points act only between Start and OnDestroy, which is when _isRunning is true.
 */
using System.Collections.Generic;
using Buff.Interface;
using Items.Delivery;
using R3;
using UnityEngine;

namespace Items.Craft
{
    public class OnCraftCompleteExecutor : MonoBehaviour
    {
        private readonly List<IOnCraftComplete> _executables = new();

        private readonly Subject<(CrafterKind crafter, Recipe recipe)> _onCraftCompleted = new();
        private readonly Subject<(CrafterKind crafter, Recipe recipe)> _onRecipeCommanded = new();
        private bool _isRunning;
        public Observable<(CrafterKind crafter, Recipe recipe)> OnCraftCompleted => _onCraftCompleted;
        public Observable<(CrafterKind crafter, Recipe recipe)> OnRecipeCommanded => _onRecipeCommanded;

        public void RecordRecipeCommand(CrafterKind crafter, Recipe recipe)
        {
            // Emits the recipe as passed in; the normalized result is used only as a non-null
            // check.
            if (_isRunning && RecipeRuntimePolicy.NormalizeForRuntime(recipe) != null)
            {
                _onRecipeCommanded.OnNext((crafter, recipe));
            }
        }

        private void Start()
        {
            _isRunning = true;
        }

        /// <summary>
        /// Clearing _isRunning first turns later calls into no-ops instead of letting them reach
        /// the disposed subjects.
        /// </summary>
        private void OnDestroy()
        {
            _isRunning = false;
            _executables?.Clear();
            _onCraftCompleted?.Dispose();
            _onRecipeCommanded.Dispose();
        }

        /// <summary>
        /// No duplicate check: a handler registered twice runs twice per craft.
        /// </summary>
        public void Register(IOnCraftComplete executable)
        {
            _executables.Add(executable);
        }
        public void Unregister(IOnCraftComplete executable)
        {
            _executables.Remove(executable);
        }

        public void OnCompleteCraft(CrafterKind crafter, Recipe recipe)
        {
            if (!_isRunning)
            {
                return;
            }

            // Handlers must not register or unregister during this loop, because changing a List
            // while enumerating it throws.
            foreach (var executable in _executables)
            {
                // Buff handlers run inside a stats scope tagged BuffRelicIncome with the buff's
                // tag ID, so resource changes they make are attributed to that buff. The previous
                // scope is restored after each call.
                if (executable is IBuff buff)
                {
                    using var _ = ResourceTagsRecorder.BeginStatsReason(StatsCashReason.BuffRelicIncome, buff.GetTagID());
                    executable.OnCompleteCraft(crafter, recipe);
                }
                else
                {
                    executable.OnCompleteCraft(crafter, recipe);
                }
            }
            // Subscribers see the craft only after every handler has run.
            _onCraftCompleted.OnNext((crafter, recipe));

            Telemetry.SteamStatsRecorder.RecordCraftCompleted(recipe?.RecipeID, "Smelter");
        }
    }

}
