/*
 * Spawns click effect prefabs under a parent transform. InitializeAsync must finish before Spawn
 * is called. It loads one GameObject per entry of the static address table through
 * AddressablesLoader into _clickEffects. Spawn then picks a position and SpawnInternal clones the
 * loaded object for the requested effect.
 */
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Scene;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input
{
    public class ClickEffectManager : MonoBehaviour
    {
        [SerializeField]
        private Transform _effectParent;
        private static readonly Dictionary<ClickEffect, string> CLICK_EFFECT_ADDRESSES = new();

        private Dictionary<ClickEffect, GameObject> _clickEffects;

        public async UniTask InitializeAsync(CancellationToken token)
        {
            // The token is checked only here, before any load starts.
            token.ThrowIfCancellationRequested();

            _clickEffects = new Dictionary<ClickEffect, GameObject>();
            foreach (var kvp in CLICK_EFFECT_ADDRESSES)
            {
                var effect = await AddressablesLoader.LoadAssetAsync<GameObject>(kvp.Value);
                _clickEffects.Add(kvp.Key, effect);
            }
        }

        public void Spawn(ClickEffect effect)
        {
            // Under gamepad operation there is no pointer, so the effect appears at the parent's
            // position; otherwise it appears at the current mouse position.
            var pos = ZalraliaSceneManager.GetNowOperateType() == ZalraliaSceneManager.OperateType.Gamepad
                ? (Vector2)_effectParent.position
                : Mouse.current.position.ReadValue();

            SpawnInternal(pos, effect);
        }

        private void SpawnInternal(Vector2 pos, ClickEffect effect)
        {
            // An effect that was not loaded throws KeyNotFoundException. The clone is parented to
            // _effectParent, then moved to the chosen position.
            var instance = Instantiate(_clickEffects[effect], _effectParent);
            instance.transform.position = pos;
            instance.SetActive(true);
        }
    }
}
