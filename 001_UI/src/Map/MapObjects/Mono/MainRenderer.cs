/*
 * Exposes a serialized renderer and recolours it for discovery state, changing only RGB and only
 * when that renderer is a SpriteRenderer.
 */
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// MapObjectの色変更を行うクラス。
    /// SpriteRenderer対象のみ色変更できる（利用主体が限定的）
    /// </summary>
    public class MainRenderer : MonoBehaviour, IMapObjectDiscoveryColorTarget
    {
        [SerializeField] private Renderer _renderer;
        public Renderer Renderer => _renderer;

        public void SetDiscoveryColorRgb(Color color)
        {
            // Any other renderer type, or an unassigned renderer, is left unchanged.
            if (_renderer is not SpriteRenderer spriteRenderer)
            {
                return;
            }

            MapObjectDiscoveryColorUtility.ApplyTo(spriteRenderer, color);
        }
    }
}
