/*
 * Maps each FamType to a creator delegate so map objects can be built by type. Register overwrites
 * any creator already stored for a type, and Create throws InvalidOperationException for a type
 * that was never registered.
 */
using System;
using System.Collections.Generic;
using Animator.Spine;
using Fams;
using Map.Directions;
using Fams.EditIfFamAdd;
using Map.MapObjects.Mono.Fam;
using Sounds;
using Items.Inventory;
using UI;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects.Factories
{
    public static class FamFactoryRegistry
    {
        /// <summary>
        /// Static and shared by all callers, so a type must be registered before its first Create.
        /// </summary>
        static readonly Dictionary<FamType, FamCreator> CREATORS = new();

        public static void Register(FamType type, FamCreator creator) => CREATORS[type] = creator;

        public static MapObject Create(FamType type,
            GameObject instance,
            UI.SelectableWindow.Managers.InventoryUIManager uiManager,
            Direction4 placementDirection)
        {
            if (CREATORS.TryGetValue(type, out var creator))
            {
                return creator(instance, uiManager, placementDirection);
            }
            throw new InvalidOperationException($"No FamCreator registered for {type}");
        }
    }
}
