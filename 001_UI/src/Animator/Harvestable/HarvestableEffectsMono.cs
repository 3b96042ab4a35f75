/*
 * Holds the particle effects assigned to a harvestable object in the inspector, keyed by
 * HarvestEffectType. Awake builds the lookup and deactivates every assigned particle object.
 * HarvestableEffectExecutorMono then either toggles the charge effect in place or clones the smoke
 * and explosion effects.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Animator.Harvestable
{
    /// <summary>
    /// 採集物に付与できる吹き出しエフェクトの定義。
    /// </summary>
    public enum HarvestEffectType
    {
        Charge,
        Smoke,
        Explosion,
        Fireball
    }
    
    public class HarvestableEffectsMono: MonoBehaviour
    {

        [SerializeField] private List<HarvestEffectEntry> _effects;
        private Dictionary<HarvestEffectType, ParticleSystem> _effectMap;

        private void Awake()
        {
            // Entries without a particle are left out. Two entries with the same type make
            // ToDictionary throw an ArgumentException, which leaves the map unset for every later
            // call.
            _effectMap = _effects
                .Where(e => e != null && e.particle != null)
                .ToDictionary(e => e.type, e => e.particle);

            foreach (var effect in _effects)
            {
                if (effect == null || effect.particle == null)
                {
                    continue;
                }
                effect.particle.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Returns null when no Charge entry exists.
        /// </summary>
        public ParticleSystem GetChargeParticle()
        {
            _effectMap.TryGetValue(HarvestEffectType.Charge, out var effect);
            return effect;
        }

        /// <summary>
        /// Does nothing when there is no Charge entry. Turning the effect on plays the system
        /// together with its children. Turning it off deactivates the object, then stops emission
        /// and clears the existing particles.
        /// </summary>
        public void SetChargeEffectActive(bool isActive)
        {
            _effectMap.TryGetValue(HarvestEffectType.Charge, out var effect);
            if (!effect)
            {
                return;
            }
            effect.gameObject.SetActive(isActive);

            if (isActive)
            {
                effect.Play(true);
            }
            else
            {
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
        
        /// <summary>
        /// These getters index the map directly, so a missing Smoke, Explosion or Fireball entry
        /// throws KeyNotFoundException.
        /// </summary>
        public ParticleSystem GetSmokeEffect()
        {
            return _effectMap[HarvestEffectType.Smoke];
        }

        public ParticleSystem GetExplosionEffect()
        {
            return _effectMap[HarvestEffectType.Explosion];
        }

        public ParticleSystem GetFireballEffect()
        {
            return _effectMap[HarvestEffectType.Fireball];
        }
    }
    
    /// <summary>
    /// Inspector-editable pairing of an effect type with its particle system.
    /// </summary>
    [System.Serializable]
    public class HarvestEffectEntry
    {
        public HarvestEffectType type;
        public ParticleSystem particle;
    }
}
