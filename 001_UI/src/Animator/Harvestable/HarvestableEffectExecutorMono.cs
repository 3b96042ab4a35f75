/*
 * Plays the visual effects of a harvestable object using the particle templates held by the
 * HarvestableEffectsMono on the same GameObject. It toggles the charge effect and fades a sprite's
 * material to transparent. It also spawns copies of the smoke or explosion templates at this
 * transform and returns the template's duration so callers can wait for it.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace Animator.Harvestable
{
    [RequireComponent(typeof(HarvestableEffectsMono))]
    public class HarvestableEffectExecutorMono : MonoBehaviour
    {
        public enum  Anim{
            Smoke,
            Explosion,
            PoisonGas
        }
        private HarvestableEffectsMono _effects;
        private const float DurationDeletion = 0.5f;

        void Awake()
        {
            _effects = GetComponent<HarvestableEffectsMono>();
        }

        
        public void EnableCircle(bool enable)
        {
            if(!_effects)return;
            _effects.SetChargeEffectActive(enable);
        }
        
        /// <summary>
        /// Does nothing unless the object's main renderer is a SpriteRenderer. Reading sr.material
        /// gives that renderer its own material instance, so only this object fades to Color.clear
        /// over 0.5 seconds.
        /// </summary>
        public async UniTask FadeOut(HarvestableObject o)
        {
            var renderer = o.GetMainRenderer();
            if (!renderer)
            {
                return;
            }
            if (renderer.Renderer is not SpriteRenderer sr)
                return;
            Tween tween = sr.material.DOColor(Color.clear, DurationDeletion);
            await tween;
        }

        /// <summary>
        /// HarvestableEffectsMono.Awake deactivates the templates, so each clone starts inactive
        /// and must be activated before it can play. The return value is the template's main
        /// duration, which callers can use as a wait time.
        /// </summary>
        private float ExplosionInternal(ParticleSystem effect)
        {
            var explosion = Instantiate(effect, transform.position, transform.rotation);
            explosion.gameObject.SetActive(true);
            explosion.Play();
            return effect.main.duration;
        }

        /// <summary>
        /// Spawns a copy of the smoke template; the lookup throws if no Smoke entry was configured.
        /// </summary>
        public float ReplaceAnimation()
        {
            var effect = _effects.GetSmokeEffect();
            return ExplosionInternal(effect);
        }

        public float ExplosionAnimation()
        {
            var effect = _effects.GetExplosionEffect();
            return ExplosionInternal(effect);
        }
    }
}
