/*
 * Pairs an element kind with an ID and checks both on construction. Validate is internal so
 * PortalRewardVisualContent can run it again on default values, which skip the constructor.
 */
using System;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ポータル表示に使う1つの要素を、種類とIDの組で指す。
    /// </summary>
    public readonly struct PortalRewardVisualElement
    {
        public PortalRewardVisualElement(PortalRewardVisualElementKind kind, string id)
        {
            Kind = kind;
            ID = id;
            Validate();
        }

        public PortalRewardVisualElementKind Kind { get; }
        public string ID { get; }

        internal void Validate()
        {
            if (string.IsNullOrWhiteSpace(ID))
                throw new ArgumentException(
                    "Portal reward visual element requires an ID.", nameof(ID));
            // Rejects enum values outside the three defined kinds, such as integers cast to the
            // enum.
            if (Kind is not (PortalRewardVisualElementKind.Item
                or PortalRewardVisualElementKind.Tag
                or PortalRewardVisualElementKind.AddressableSprite))
                throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null);
        }
    }
}
