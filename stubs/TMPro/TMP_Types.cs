// Stand-in for Unity's UI package TextMeshPro: enums, FastAction, TMPro_EventManager, font assets.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Declares a few TextMeshPro enums, a callback list that skips null and repeated adds and
    /// calls a snapshot of its handlers, a static text-changed event built on that list, and a font
    /// asset holding four serialized settings.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0x0, Bold = 0x1 }

    // Horizontal part in the low bits, vertical part (Middle = 0x200, Midline = 0x1000) in the high bits.
    public enum TextAlignmentOptions { Left = 0x201, Center = 0x202, MidlineLeft = 0x1001, Midline = 0x1002 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    public class FastAction<A>
    {
        private readonly List<Action<A>> m_Delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (rhs != null && !m_Delegates.Contains(rhs)) m_Delegates.Add(rhs);
        }

        public void Remove(Action<A> rhs) { m_Delegates.Remove(rhs); }

        internal void Call(A a)
        {
            foreach (var d in m_Delegates.ToArray()) d(a);
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField] private AtlasPopulationMode m_AtlasPopulationMode = AtlasPopulationMode.Dynamic;
        [SerializeField] private int m_AtlasTextureCount = 1;
        [SerializeField] private List<UnityEngine.TextCore.Glyph> m_GlyphTable = new List<UnityEngine.TextCore.Glyph>();
        [SerializeField] private List<TMP_FontAsset> m_FallbackFontAssetTable = new List<TMP_FontAsset>();

        public AtlasPopulationMode atlasPopulationMode { get => m_AtlasPopulationMode; set => m_AtlasPopulationMode = value; }
        public int atlasTextureCount => m_AtlasTextureCount;
        public List<UnityEngine.TextCore.Glyph> glyphTable { get => m_GlyphTable; internal set => m_GlyphTable = value; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get => m_FallbackFontAssetTable; set => m_FallbackFontAssetTable = value; }
    }
}

namespace UnityEngine.TextCore
{
    // A font glyph; the stand-in keeps no glyph metrics.
    [Serializable]
    public class Glyph
    {
    }
}
