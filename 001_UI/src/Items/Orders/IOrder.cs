/*
 * An order pairs a demand with a reward and moves through the states Unmet, Achievable and
 * Completed. UpdateStatus re-evaluates the order and returns the resulting state, and TryComplete
 * settles completion with an economy result. Clone gives each copy its own progress.
 */
using Items.Orders.OrderPoolHelpers;
using JetBrains.Annotations;

namespace Items.Orders
{
    public enum OrderState
    {
        Unmet,
        Achievable,
        Completed,
    }
    public interface IOrder
    {
        int OrderId { get; }
        
        OrderPoolHelpers.OrderLevel Level { get; }
        
        OrderState State { get; }
        
        IDemands.IDemand Demand { get; }
        
        IRewards.IReward Reward { get; }
        
        string OrderName { get; }
        
        BaseSystem.Patron Orderer { get; }
        
        int ChosenRate { get; }

        // 状態遷移 達成判定結果を返す
        OrderState UpdateStatus();
        
        // 完了処理確定
        EconomyExecutionResult TryComplete();
        
        void ResetState();
        
        void SetOrderName(string orderName);
        
        // ディープコピー 進捗値管理が共有参照になってむちゃくちゃになる
        public IOrder Clone();
    }
}
