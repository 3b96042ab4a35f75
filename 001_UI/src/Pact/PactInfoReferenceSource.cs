namespace Pact
{
    /// <summary> 契約情報参照クエリの由来を表す </summary>
    public enum PactInfoReferenceSource
    {
        /// <summary> 説明文テキストリンクから要求された参照 </summary>
        TextLink,
        
        /// <summary> 説明文レシピ値から要求された参照 </summary>
        RecipeValue
    }
}
