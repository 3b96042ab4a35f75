namespace Map.GridManagerHelpers
{
    /// <summary>Map差分として見たMapObjectの存在変化。</summary>
    public enum MapObjectChangeKind
    {
        /// <summary>空白セルへオブジェクトが設置された。</summary>
        Added,

        /// <summary>実質オブジェクトが空白に戻った。</summary>
        Removed
    }
}
