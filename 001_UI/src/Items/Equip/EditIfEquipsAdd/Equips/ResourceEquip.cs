/*
 * Equip registered for Resource items. Every IEquip member throws NotSupportedException, IsUsable
 * included, so any code that asks a resource item for usability, cursor state or an action gets an
 * exception instead of a false or a no-op.
 */
using System;
using Cysharp.Threading.Tasks;
using Map.MapObjects.PureClass;
using UI.Cursor;

namespace Items.Equip.EditIfEquipsAdd.Equips
{
    /// <summary>
    /// ResourceクラスのItemを"使う"ときに使うクラス
    /// </summary>
    public class ResourceEquip : IEquip
    {
        public UniTask<MapObject> PerformAction()
        {
            throw new NotSupportedException();
        }

        public UniTask<MapObject> PerformHoldAction(float holdCounter)
        {
            throw new NotSupportedException();
        }

        public void PerformHoldEndAction()
        {
            throw new NotSupportedException();
        }

        public void PerformHoldCancelAction()
        {
            throw new NotSupportedException();
        }

        public CursorState SetCursorState(string itemID, CursorHitChecker hitChecker)
        {
            throw new NotSupportedException();
        }

        public bool IsUsable()
        {
            throw new NotSupportedException();
        }
    }
}
