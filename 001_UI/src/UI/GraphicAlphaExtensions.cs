// Own helper the key-config row calls as _maskImage.SetAlpha(x): sets a uGUI graphic's alpha and keeps its colour.
using UnityEngine.UI;

namespace UI
{
    public static class GraphicAlphaExtensions
    {
        public static void SetAlpha(this Graphic graphic, float alpha)
        {
            var color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }
    }
}
