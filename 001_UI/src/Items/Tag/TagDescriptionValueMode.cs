namespace Items.Tag
{
    /// <summary>タグ説明文の値を実行中の値または汎用固定値のどちらで求めるかを表す。</summary>
    public enum TagDescriptionValueMode
    {
        /// <summary>Managerなど実行中インスタンスの値を使う。</summary>
        Runtime,
        /// <summary>実行中インスタンスを持たない場所で汎用の固定値を使う。</summary>
        Generic
    }
}
