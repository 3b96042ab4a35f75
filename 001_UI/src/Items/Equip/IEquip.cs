/*
 * Defines how an equipped item behaves in the world. Click and hold actions resolve asynchronously
 * to a MapObject or null, and a hold is closed by either an end call or a cancel call. The equip
 * also reports its cursor state and whether it is usable.
 */
using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using Map.MapObjects.PureClass;
using UI.Cursor;

namespace Items.Equip
{
    /// <summary>装備品のワールド内での振る舞い（Map 層の MapObject 抽象に依存する）</summary>
    public interface IEquip
    {
        /// <summary>クリック時の対象（null はここでフィールドアクションをやめろ）</summary>
        [CanBeNull]
        UniTask<MapObject> PerformAction();
        
        /// <summary>長押し装備の継続入力を処理し、入力終了後に1回だけ起きる結果だけを返す。</summary>
        [CanBeNull]
        UniTask<MapObject> PerformHoldAction(float holdCounter);
        
        void PerformHoldEndAction();

        void PerformHoldCancelAction();
        
        /// <summary>装備品のカーソル状態を返す</summary>
        CursorState SetCursorState(string itemID,CursorHitChecker hitChecker);

        bool IsUsable();
    }
}
