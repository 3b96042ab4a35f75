namespace Fams
{
    /// <summary>
    /// 配置済みコンベア上へのFam配置拒否と強制差し替え分岐。
    /// </summary>
    public enum ConveyorReplacementMode
    {
        /// <summary>配置済みコンベア上への配置を拒否する。</summary>
        Denied,
        /// <summary>配置済みコンベアを差し替え、既存の搬送状態を移行する。</summary>
        ReplaceAndPreserveTransport,
        /// <summary>配置済みコンベアを差し替え、既存のコンベア演出を破棄する。</summary>
        ReplaceAndDiscardTransport,
    }
}
