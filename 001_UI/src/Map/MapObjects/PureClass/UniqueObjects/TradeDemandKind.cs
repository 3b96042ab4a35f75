/*
 * Small enums for portals and trades. They cover how portal art is laid out, where its sprite
 * comes from, and which kind of resolved reward visual is shown. They also cover whether a trade
 * asks for counts or for a craftable recipe.
 */
using Items.Craft;
using Items.IDemands;
using Items.Orders;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public enum PortalPresentationLayoutMode
    {
        LegacyExact,
        Contain,
        HorizontalList
    }
    /// <summary> ポータル表示スプライトの取得元 </summary>
    public enum PortalPresentationSpriteSource
    {
        AddressableSprite,
        RewardAuto,
        VisualContent
    }
    /// <summary> 報酬解決済み表示の種類 </summary>
    public enum PortalRewardVisualElementKind
    {
        Item,
        Tag,
        AddressableSprite
    }
    /// <summary> trade条件の種類 </summary>
    public enum TradeDemandKind
    {
        Counts,  // itemまたはTag。
        Recipe  // Craftリソースレコーダにそのレシピで作れるかを取得
    }
}
