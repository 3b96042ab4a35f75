/*
 * Holds the ordered, non-empty list of elements a portal shows. The list is copied at
 * construction, so later changes to the caller's collection don't reach it. Each element is
 * validated again, because a default struct value skips its constructor and carries a null ID.
 * FromItemIDs and FromTagIDs build one element per ID in input order; a blank ID throws from the
 * element constructor, and an empty sequence throws here.
 */
using System;
using System.Collections.Generic;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ポータル表示に使う順序付きの表示要素集合。
    /// </summary>
    public sealed class PortalRewardVisualContent
    {
        private readonly IReadOnlyList<PortalRewardVisualElement> _elements;

        public PortalRewardVisualContent(
            IEnumerable<PortalRewardVisualElement> elements)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            var copied = new List<PortalRewardVisualElement>(elements);
            if (copied.Count == 0)
                throw new ArgumentException(
                    "Portal reward visual content requires at least one element.",
                    nameof(elements));
            foreach (var element in copied) element.Validate();
            // AsReadOnly keeps callers of Elements from changing the list.
            _elements = copied.AsReadOnly();
        }

        public IReadOnlyList<PortalRewardVisualElement> Elements => _elements;

        public static PortalRewardVisualContent FromItemIDs(
            IEnumerable<string> itemIDs)
            => FromIDs(itemIDs, PortalRewardVisualElementKind.Item);

        public static PortalRewardVisualContent FromTagIDs(
            IEnumerable<string> tagIDs)
            => FromIDs(tagIDs, PortalRewardVisualElementKind.Tag);

        private static PortalRewardVisualContent FromIDs(
            IEnumerable<string> ids,
            PortalRewardVisualElementKind kind)
        {
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            var elements = new List<PortalRewardVisualElement>();
            foreach (var id in ids)
                elements.Add(new PortalRewardVisualElement(kind, id));
            return new PortalRewardVisualContent(elements);
        }
    }
}
