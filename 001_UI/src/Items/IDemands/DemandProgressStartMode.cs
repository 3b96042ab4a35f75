namespace Items.IDemands
{
    /// <summary>需要の進捗カウントを開始する時点。</summary>
    public enum DemandProgressStartMode
    {
        /// <summary>需要が有効になった時点から数える。</summary>
        OnActivation,
        /// <summary>セッション開始時点から数える。</summary>
        SessionStart,
        /// <summary>明示的に与えた基準値から数える。</summary>
        ExplicitBaseline
    }
}
