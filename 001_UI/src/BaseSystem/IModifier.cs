namespace BaseSystem
{
    /// <summary>
    /// 値の補正を表すIF。
    /// </summary>
    public interface IModifier
    {
        /// <summary>補正の計算方法</summary>
        Utility.ZALRALIAApp.MathType MathType { get; }

        /// <summary>補正値</summary>
        float ModifyValue { get; }
    }
}
