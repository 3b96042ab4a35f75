namespace Map
{
    /// <summary>
    /// ファムの作業進行を Manager から順序制御するための最小インターフェース。
    /// </summary>
    public interface IFamWorkTickable
    {
        /// <summary>
        /// ファムの作業を deltaTime 分進める。
        /// </summary>
        void TickWork(float deltaTime);

        /// <summary>
        /// 作業更新中の例外発生時に呼ばれる。
        /// </summary>
        void OnWorkTickException();
    }
}
