namespace GameRule.Interface
{
    /// <summary>
    /// GameRuleExecutor に登録するルールの共通型。実行の契機は派生インターフェースが持つ。
    /// </summary>
    public interface IGameRule
    {
    }
}
