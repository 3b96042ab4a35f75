namespace Buff.Interface
{
    /// <summary>
    /// レリック(常駐型の効果)であることを示すマーカーIF
    /// </summary>
    public interface IRelic
    {
    }
}
