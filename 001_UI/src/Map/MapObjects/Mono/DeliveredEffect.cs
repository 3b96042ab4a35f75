/*
 * Holds a delivery effect's sprite renderer and lets callers swap the sprite it shows.
 */
using UnityEngine;

namespace Map.MapObjects.Mono
{
    public class DeliveredEffect : MonoBehaviour
    {
        [SerializeField] SpriteRenderer _spriteRenderer;

        public void SetSprite(Sprite sprite)
        {
            _spriteRenderer.sprite = sprite;
        }
    }
}
