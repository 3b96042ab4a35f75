namespace Tax
{
    /// <summary>Taxウィンドウを開いた状況</summary>
    public enum TaxWindowContext
    {
        /// <summary>オフィス画面から開いた</summary>
        Office,
        /// <summary>ゲーム中に開いた</summary>
        InGame
    }
}
