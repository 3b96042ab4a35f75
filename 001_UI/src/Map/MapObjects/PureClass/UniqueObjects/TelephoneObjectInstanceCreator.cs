/*
 * Builds a TelephoneObject from a definition and an instantiated prefab pivot. It applies the
 * build policy, checks the arguments, finds the required spine controller and icon spawner
 * anywhere under the pivot including inactive children, and binds the object to the pivot's click
 * receiver, adding one if needed. Any missing piece throws, so no partly wired object is returned.
 */
using System;
using BaseSystem;
using Map.MapObjects.Mono;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TelephoneObjectInstanceCreator
    {
        public const string PrefabAddress = "TelephoneObject";

        public TelephoneObject Create(TelephonePropertyDefinition definition, GameObject pivot)
        {
            BuildContentPolicy.ThrowIfTelephoneObjectSpawnUnavailable();
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            // Unity's bool conversion also treats a destroyed GameObject as missing.
            if (!pivot)
            {
                throw new ArgumentNullException(nameof(pivot));
            }

            TelephoneSpineController spineController = pivot.GetComponentInChildren<TelephoneSpineController>(includeInactive: true);
            if (!spineController)
            {
                throw new InvalidOperationException("TelephoneObject prefab requires TelephoneSpineController.");
            }

            IconSpawner iconSpawner = pivot.GetComponentInChildren<IconSpawner>(includeInactive: true);
            if (!iconSpawner)
            {
                throw new InvalidOperationException("TelephoneObject prefab requires IconSpawner.");
            }

            TelephoneObject telephoneObject = new(definition, pivot, spineController, iconSpawner);
            // An existing receiver is reused and rebound, so creating on the same pivot again adds
            // no second component.
            if (!pivot.TryGetComponent(out TelephoneObjectClickReceiver receiver))
            {
                receiver = pivot.AddComponent<TelephoneObjectClickReceiver>();
            }
            receiver.SetMapObject(telephoneObject);
            return telephoneObject;
        }
    }
}
