/*
 * Game rule exposing one hook, ExecuteBeforeInitialResources, with no arguments or result.
 */
namespace GameRule.Interface
{
    /// <summary>
    /// 初期資源の付与前に実行されるルール。
    /// </summary>
    public interface IOnBeforeInitialResources : IGameRule
    {
        void ExecuteBeforeInitialResources();
    }
}
