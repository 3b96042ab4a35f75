/*
 * Game rule that also reports which special mission type it is.
 */
namespace GameRule.Interface
{
    /// <summary>
    /// 特殊依頼ルール。
    /// </summary>
    public interface IMissionRule : IGameRule
    {
        SpecialMission.MissionType Type { get; }
    }
}
