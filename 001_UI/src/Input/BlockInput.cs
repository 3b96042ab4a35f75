using System;

namespace Input
{
    /// <summary>
    /// EventSystem.current.sendNavigationEventsの実行を制御するブロック、Dispose()で解除
    /// </summary>
    public interface IEventSystemNavigationBlock : IDisposable
    {
        /// <summary>
        /// ブロックを強制放棄（遷移キャンセル等）
        /// </summary>
        void Abandon();
    }

    /// <summary>
    /// EventSystem.current.sendInputEventsの実行を制御するブロック、Dispose()で解除
    /// </summary>
    public interface IEventSystemInputBlock : IDisposable
    {
        /// <summary>
        /// ブロックを強制放棄（遷移キャンセル等）
        /// </summary>
        void Abandon();
    }
}
