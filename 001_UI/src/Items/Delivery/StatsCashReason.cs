namespace Items.Delivery
{
    /// <summary>統計に表示するお金獲得/消費の理由。</summary>
    public enum StatsCashReason
    {
        /// <summary>分類不能なお金変化。</summary>
        Other,
        /// <summary>注文完了で得たお金。</summary>
        OrderIncome,
        /// <summary>納品完了で得たお金。</summary>
        SaleIncome,
        /// <summary>バフ遺物で得たお金。</summary>
        BuffRelicIncome,
        /// <summary>注文失敗で支払ったお金。</summary>
        OrderExpense,
        /// <summary>借金返済で支払ったお金。</summary>
        RepaymentExpense,
        /// <summary>デバフ効果で支払ったお金。</summary>
        DebuffPenaltyExpense,
        /// <summary>契約で支払ったお金。</summary>
        PactCostExpense,
        /// <summary>注文リロールで支払ったお金。</summary>
        RerollExpense,
        /// <summary>杖スキルで支払ったお金。</summary>
        WandSkillExpense,
        /// <summary>ゲーム開始時に加算するお金。</summary>
        InitialIncome,
        /// <summary>契約効果で得たお金。</summary>
        PactEffectIncome,
        /// <summary>パトロン電話で支払ったお金。</summary>
        TelephoneExpense,
        /// <summary>クラフト操作で得たお金。</summary>
        CraftIncome,
        /// <summary>クラフト操作で支払ったお金。</summary>
        CraftExpense
    }
}
