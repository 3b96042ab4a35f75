/*
 * Scrolls a ScrollRect so that a target's center lands on the viewport's center, moving only along
 * the axes the ScrollRect allows.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// ScrollRectの表示矩形内でRectTransformを上下左右の中央へ合わせる。
    /// Canvasの見た目のスケールに依存しない。
    /// </summary>
    public static class ScrollRectSelectionCenterer
    {
        public static void CenterOn(ScrollRect scrollRect, RectTransform target)
        {
            if (!scrollRect || !target || !scrollRect.content)
                return;

            var viewport = scrollRect.viewport ? scrollRect.viewport : scrollRect.transform as RectTransform;
            if (!viewport)
                return;

            // Canvases and content layout are rebuilt first so the measured bounds match current
            // positions.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);

            // The bounds are in viewport space. For example, a viewport center of (0,0) and a
            // target center of (0,-150) give an offset y of +150, which moves the content up by
            // 150.
            var targetBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, target);
            var offset = (Vector2)viewport.rect.center - (Vector2)targetBounds.center;
            var position = scrollRect.content.anchoredPosition;

            if (scrollRect.horizontal)
                position.x += offset.x;
            if (scrollRect.vertical)
                position.y += offset.y;

            // Stopping movement and clearing velocity keeps leftover inertia from carrying the
            // content away from the new position.
            scrollRect.StopMovement();
            scrollRect.velocity = Vector2.zero;
            scrollRect.content.anchoredPosition = position;
        }
    }
}
