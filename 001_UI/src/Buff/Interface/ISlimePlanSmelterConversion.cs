namespace Buff.Interface
{
    /// <summary>
    /// 納品時のID変換がスライム計画の溶解炉変換であることを示すマーカーIF
    /// </summary>
    public interface ISlimePlanSmelterConversion
    {
    }
}
