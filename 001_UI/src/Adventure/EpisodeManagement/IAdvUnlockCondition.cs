using BaseSystem;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// ADV候補抽選用の条件判定インターフェース。
    /// 各条件クラスはこれを実装して抽選する。
    /// </summary>
    public interface IAdvUnlockCondition
    {
        /// <summary>条件を満たしている場合true</summary>
        bool IsSatisfied();

        /// <summary>表示用テキスト</summary>
        string GetDisplayText();
    }
}
