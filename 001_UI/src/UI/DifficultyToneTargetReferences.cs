/*
 * Holds inspector-assigned arrays of images and texts to tone by difficulty, with blended images
 * in a list apart from plain images; the properties return the arrays themselves.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    [DisallowMultipleComponent]
    public sealed class DifficultyToneTargetReferences : MonoBehaviour
    {
        [SerializeField] private Image[] _images = Array.Empty<Image>();
        [SerializeField] private TextMeshProUGUI[] _texts = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private Image[] _blendedImages = Array.Empty<Image>();

        public Image[] Images => _images;
        public TextMeshProUGUI[] Texts => _texts;
        public Image[] BlendedImages => _blendedImages;
    }
}
