/*
 * While active, this buff registers itself with the order timer as a multiplying modifier of 0.1.
 * Activate and Inactivate add and remove that registration around the base calls, and the IsActive
 * guards stop it from being registered or removed twice.
 */
using BaseSystem;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.Orders.OrderManagerHelpers;
using Utility.ZALRALIAApp;

namespace Buff.Buffs
{
    /// <summary>
    /// バフ：引き換えの注文が借りる時間を早める代わりに記録を失う
    /// </summary>
    public class BuffFasterOrder : BuffLoseCountBase,IModifier
    {
        /// <summary>
        /// 借りる速度0.1倍のため－0.9相当の修正値
        /// </summary>
        const float  Multiplier = 0.1f;
        
        /// <summary>
        /// 時間効果対象のIModifierのリストの参照を持つ
        /// </summary>
        readonly OrderTimer _timer;
        
        public MathType MathType { get; } = MathType.Multiply;
        public float ModifyValue { get; } = Multiplier;

        public BuffFasterOrder(string tagID, BuffTagsRecorder recorder,OrderTimer orderTimer) : base(tagID, recorder)
        {
            _timer = orderTimer;
        }

        public override void Activate()
        {
            if (IsActive())
            {
                return;
            }
            // Registration happens before base.Activate because the guard above reads IsActive;
            // repeated Activate calls return early while IsActive is true.
            _timer.RegisterModifier(this);
            base.Activate();
        }

        public override void Inactivate()
        {
            if (!IsActive())
            {
                return;
            }
            _timer.RemoveModifier(this);
            base.Inactivate();
        }
    }
}
