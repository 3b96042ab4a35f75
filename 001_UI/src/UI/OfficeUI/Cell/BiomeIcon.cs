/*
 * Shows a biome as two images: the biome's own icon sprite, and the sprite of the biome's primary
 * tag, which is resolved through the tag parameter lookup.
 */
using UnityEngine;
using UnityEngine.UI;
using Items.Tag;

namespace UI.OfficeUI.Cell
{
    public class BiomeIcon : MonoBehaviour
    {
        [SerializeField] private Image _tag;
        [SerializeField] private Image _biome;

        public void SetBiome(Map.Biome.BiomeType biomeType)
        {
            _biome.sprite = Map.Biome.BiomeTypes.GetIconSprite(biomeType);

            var tag = Map.Biome.BiomeTypes.GetPrimaryTag(biomeType);
            _tag.sprite = TagParamGetter.GetSprite(tag);
        }
    }
}
