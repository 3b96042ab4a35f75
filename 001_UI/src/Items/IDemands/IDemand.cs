/*
 * An order condition that tracks a current count against a goal that can be set. It reports
 * whether it is satisfied and is deep-cloned so each copy keeps its own progress.
 */
namespace Items.IDemands
{
    public interface IDemand
    {
        // 条件の説明文
        string GetDescription();
        
        // 進捗値
        int GetCurrentCount();
        
        // 目標値
        int GetGoalCount();

        void SetGoalCount(int newGoalCount);
        
        // 達成判定
        bool IsSatisfied();
        
        // 注文完成時
        void OnComplete();
        
        // ディープコピー 進捗値管理が共有参照になってむちゃくちゃになる
        IDemand Clone();
        
        // 表示用needItemID getter
        string GetDemandedID();
    }
}
