/*
 * Game rule exposing a single parameterless start hook, ExecuteOnStart.
 */
namespace GameRule.Interface
{
    /// <summary>
    /// ゲーム開始時に実行されるルール。
    /// </summary>
    public interface IOnStartGame : IGameRule
    {
        void ExecuteOnStart();
    }
}
