/*
 * Recolors a fixed set of images and texts according to difficulty, remembering each one's color
 * at construction so that normal difficulty restores it. Images blend toward a hell or inferno
 * tone by a clamped factor, while texts switch to a fixed color. Instances come either from
 * explicit arrays or from CreateFromHierarchy, which collects every Image and TextMeshProUGUI
 * under a root minus excluded subtrees and components. The color functions are public statics so
 * callers can compute the same colors without an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;

namespace UI
{
    public sealed class DifficultyToneApplicator
    {
        private readonly Image[] _images;
        private readonly TextMeshProUGUI[] _texts;
        /// <summary>
        /// Captured once in the constructor and indexed in parallel with _images. Apply always
        /// blends from these originals, so repeated calls do not compound, and colors changed later
        /// by other code are not picked up.
        /// </summary>
        private readonly Color[] _defaultImageColors;
        private readonly Color[] _defaultTextColors;
        /// <summary>
        /// Clamped to 0..1 and used only by the single-argument Apply.
        /// </summary>
        private readonly float _imageToneBlendFactor;

        public DifficultyToneApplicator(Image[] images, TextMeshProUGUI[] texts, float imageToneBlendFactor = 1f)
        {
            _images = images ?? Array.Empty<Image>();
            _texts = texts ?? Array.Empty<TextMeshProUGUI>();
            _imageToneBlendFactor = Mathf.Clamp01(imageToneBlendFactor);
            _defaultImageColors = new Color[_images.Length];
            _defaultTextColors = new Color[_texts.Length];

            // Missing entries record white, but Apply skips them, so that value is never written.
            for (var i = 0; i < _images.Length; i++)
            {
                _defaultImageColors[i] = _images[i] ? _images[i].color : Color.white;
            }

            for (var i = 0; i < _texts.Length; i++)
            {
                _defaultTextColors[i] = _texts[i] ? _texts[i].color : Color.white;
            }
        }

        /// <summary>
        /// Overload with no component-level exclusions.
        /// </summary>
        public static DifficultyToneApplicator CreateFromHierarchy(Transform targetRoot, params Transform[] excludedRoots)
        {
            return CreateFromHierarchy(targetRoot, excludedRoots, Array.Empty<Image>(), Array.Empty<TextMeshProUGUI>());
        }

        public static DifficultyToneApplicator CreateFromHierarchy(
            Transform targetRoot,
            Transform[] excludedRoots,
            Image[] excludedImages,
            TextMeshProUGUI[] excludedTexts)
        {
            // A missing root yields an applicator with no targets, so Apply does nothing instead
            // of failing.
            if (!targetRoot)
            {
                return new DifficultyToneApplicator(Array.Empty<Image>(), Array.Empty<TextMeshProUGUI>());
            }

            // Null or destroyed exclusions are filtered out, so IsIncluded never compares against
            // them.
            var exclusions = excludedRoots?.Where(root => root).ToArray()
                ?? Array.Empty<Transform>();
            var imageExclusions = excludedImages?.Where(image => image).ToHashSet()
                ?? new HashSet<Image>();
            var textExclusions = excludedTexts?.Where(text => text).ToHashSet()
                ?? new HashSet<TextMeshProUGUI>();
            // Passing true includes inactive objects, so targets hidden at creation are still
            // recolored later. Instances built here use the default blend factor of 1.
            var images = targetRoot.GetComponentsInChildren<Image>(true)
                .Where(image => !imageExclusions.Contains(image) && IsIncluded(image.transform, exclusions))
                .ToArray();
            var texts = targetRoot.GetComponentsInChildren<TextMeshProUGUI>(true)
                .Where(text => !textExclusions.Contains(text) && IsIncluded(text.transform, exclusions))
                .ToArray();
            return new DifficultyToneApplicator(images, texts);
        }

        /// <summary>
        /// Uses the stored factor for both hell and inferno, with the red and deep red tones.
        /// </summary>
        public void Apply(Difficulty difficulty)
        {
            Apply(difficulty, ZALRALIAColors.RED_COLOR, ZALRALIAColors.DEEP_RED_COLOR, _imageToneBlendFactor);
        }

        public void Apply(Difficulty difficulty, Color hellImageToneColor, Color infernoImageToneColor, float imageToneBlendFactor)
        {
            Apply(difficulty, hellImageToneColor, infernoImageToneColor, imageToneBlendFactor, imageToneBlendFactor);
        }

        /// <summary>
        /// Runs each live slot through the static color functions with its remembered default
        /// color.
        /// </summary>
        public void Apply(
            Difficulty difficulty,
            Color hellImageToneColor,
            Color infernoImageToneColor,
            float hellImageToneBlendFactor,
            float infernoImageToneBlendFactor)
        {
            for (var i = 0; i < _images.Length; i++)
            {
                if (_images[i])
                {
                    _images[i].color = GetImageColor(
                        difficulty,
                        _defaultImageColors[i],
                        hellImageToneColor,
                        infernoImageToneColor,
                        hellImageToneBlendFactor,
                        infernoImageToneBlendFactor);
                }
            }

            for (var i = 0; i < _texts.Length; i++)
            {
                if (_texts[i])
                {
                    _texts[i].color = GetTextColor(difficulty, _defaultTextColors[i]);
                }
            }
        }

        public static Color GetImageColor(Difficulty difficulty, Color defaultColor, float toneBlendFactor = 1f)
        {
            return GetImageColor(difficulty, defaultColor, ZALRALIAColors.RED_COLOR, ZALRALIAColors.DEEP_RED_COLOR, toneBlendFactor);
        }

        public static Color GetImageColor(Difficulty difficulty, Color defaultColor, Color hellImageToneColor, Color infernoImageToneColor, float toneBlendFactor)
        {
            return GetImageColor(difficulty, defaultColor, hellImageToneColor, infernoImageToneColor, toneBlendFactor, toneBlendFactor);
        }

        /// <summary>
        /// Inferno is tested before hell, so a difficulty matching both takes the inferno tone.
        /// Factors are clamped, with 0 keeping the default and 1 giving the tone. Example: white
        /// (1,1,1,1) toward (1,0,0,1) at 0.5 gives (1,0.5,0.5,1).
        /// </summary>
        public static Color GetImageColor(
            Difficulty difficulty,
            Color defaultColor,
            Color hellImageToneColor,
            Color infernoImageToneColor,
            float hellToneBlendFactor,
            float infernoToneBlendFactor)
        {
            if (GameState.DifficultyRules.IsInferno(difficulty))
            {
                return Color.Lerp(defaultColor, infernoImageToneColor, Mathf.Clamp01(infernoToneBlendFactor));
            }

            if (GameState.DifficultyRules.IsHell(difficulty))
            {
                return Color.Lerp(defaultColor, hellImageToneColor, Mathf.Clamp01(hellToneBlendFactor));
            }

            return defaultColor;
        }

        /// <summary>
        /// Texts ignore blend factors: inferno gives red, hell gives white, and any other
        /// difficulty keeps the default.
        /// </summary>
        public static Color GetTextColor(Difficulty difficulty, Color defaultColor)
        {
            if (GameState.DifficultyRules.IsInferno(difficulty))
            {
                return ZALRALIAColors.RED_COLOR;
            }

            if (GameState.DifficultyRules.IsHell(difficulty))
            {
                return ZALRALIAColors.WHITE_COLOR;
            }

            return defaultColor;
        }

        /// <summary>
        /// A target that equals, or lies under, any excluded root is left out.
        /// </summary>
        private static bool IsIncluded(Transform target, Transform[] excludedRoots)
        {
            for (var i = 0; i < excludedRoots.Length; i++)
            {
                var excludedRoot = excludedRoots[i];
                if (target == excludedRoot || target.IsChildOf(excludedRoot))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
