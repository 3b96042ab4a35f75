/*
 * Applies a local modifier to every family object standing on a parent grid that holds at least
 * one unique object with a given ID, and removes it when no such object remains. It starts from
 * the grids that already hold the source and then follows map changes. Source objects coming or
 * going update whether a grid is active, and families entering or leaving an active grid get the
 * modifier set or removed. The caller gives a strength through SetStrength and a delegate that
 * builds the modifier for each family. A strength of 0 or less, or a null result from the
 * delegate, removes the modifier.
 */
#nullable enable

using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using R3;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fams.ParamModification
{
    /// <summary>
    /// ParentGridに存在するUniqueObject数に応じて、同じParentGrid上のファミリーへ
    /// Local Paramだけを適用する共通制御。具体的なパラメータ式は生成デリゲートへ渡す。
    /// </summary>
    public sealed class ParentGridFamParamModifierController
    {
        private readonly GridManagerHelpers.MapObjectDictionary _mapObjectDictionary;
        private readonly string _sourceUniqueObjectID;
        private readonly string _effectKey;
        private readonly Func<FamObject, float, FamParamModifierStruct?> _createModifier;
        private readonly HashSet<ParentGrid> _activeParentGrids = new();
        /// <summary>
        /// Starts at 0, so no modifier is applied until SetStrength gives a positive value.
        /// </summary>
        private float _strength;

        public ParentGridFamParamModifierController(
            GridManager gridManager,
            string sourceUniqueObjectID,
            string effectKey,
            Func<FamObject, float, FamParamModifierStruct?> createModifier)
        {
            _mapObjectDictionary = gridManager.GetMapObjectDictionary();
            _sourceUniqueObjectID = sourceUniqueObjectID;
            _effectKey = effectKey;
            _createModifier = createModifier;

            // Grids that are already active are not refreshed here. Their families get the
            // modifier on the first SetStrength call with a new value.
            foreach (var parentGrid in _mapObjectDictionary.GetParentGridsContainingUniqueObject(_sourceUniqueObjectID))
                _activeParentGrids.Add(parentGrid);

            // The subscription is disposed together with gridManager through R3's AddTo.
            _mapObjectDictionary.OnMapObjectChanged
                .Subscribe(OnMapObjectChanged)
                .AddTo(gridManager);
        }

        public void SetStrength(float strength)
        {
            // An exactly equal float skips the refresh of every active grid.
            if (_strength == strength) return;
            _strength = strength;

            foreach (var parentGrid in _activeParentGrids)
                RefreshParentGrid(parentGrid);
        }

        private void OnMapObjectChanged(GridManagerHelpers.MapObjectDictionaryChange change)
        {
            // The source count is rechecked on any change to a matching unique object. Removing
            // one of two sources therefore keeps the grid active.
            if (change.MapObject is IUniqueObject uniqueObject && uniqueObject.ID == _sourceUniqueObjectID)
                RefreshSourcePresence(change.ParentGrid);

            // Changes to families on inactive grids are ignored.
            if (!(change.MapObject is FamObject famObject) || !_activeParentGrids.Contains(change.ParentGrid)) return;

            // Any change kind other than Added removes the modifier from that family.
            if (change.Kind == Map.GridManagerHelpers.MapObjectChangeKind.Added)
                RefreshFam(famObject);
            else
                famObject.RemoveLocalParamModifier(_effectKey);
        }

        private void RefreshSourcePresence(ParentGrid parentGrid)
        {
            if (_mapObjectDictionary.GetUniqueObjectCount(parentGrid, _sourceUniqueObjectID) > 0)
            {
                // Only a grid that has just become active is refreshed. A further source on an
                // already active grid changes nothing.
                if (_activeParentGrids.Add(parentGrid))
                    RefreshParentGrid(parentGrid);
                return;
            }

            // Once the last source leaves, every family on the grid loses the modifier stored
            // under this effect key.
            if (!_activeParentGrids.Remove(parentGrid)) return;

            foreach (var famObject in _mapObjectDictionary.GetFamsOnParentGrid(parentGrid))
                famObject.RemoveLocalParamModifier(_effectKey);
        }

        private void RefreshParentGrid(ParentGrid parentGrid)
        {
            foreach (var famObject in _mapObjectDictionary.GetFamsOnParentGrid(parentGrid))
                RefreshFam(famObject);
        }

        private void RefreshFam(FamObject famObject)
        {
            if (_strength <= 0f)
            {
                famObject.RemoveLocalParamModifier(_effectKey);
                return;
            }

            // The delegate receives the family and the current strength. Returning null means this
            // family gets no modifier.
            var modifier = _createModifier(famObject, _strength);
            if (modifier.HasValue)
                famObject.AddOrReplaceLocalParamModifier(_effectKey, modifier.Value);
            else
                famObject.RemoveLocalParamModifier(_effectKey);
        }
    }
}
