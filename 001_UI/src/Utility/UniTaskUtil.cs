/*
 * Helpers for replacing and cancelling CancellationTokenSource fields and for linking a token to a
 * MonoBehaviour's lifetime.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// UniTask利用箇所で共用するキャンセル管理ファサード。
    /// 目的は責務の固有化ではなく、任意メソッドをawaitしてもCTSの停止経路を失わないことに限る。
    /// </summary>
    public static class UniTaskUtil
    {
        /// <summary>
        /// キャンセルが事前に必要な用途向け。キャンセル後に破棄し、参照を呼び出し元nullへ戻す（C#の引数の仕様のため）。
        /// </summary>
        public static void CancelAndDisposeCts(ref CancellationTokenSource cts)
        {
            // The caller's field is cleared before Cancel, so callbacks run by Cancel see null
            // rather than a source that is about to be disposed; a null field does nothing.
            var localCts = cts;
            cts = null;
            localCts?.Cancel();
            localCts?.Dispose();
        }

        /// <summary>
        /// 新タスク実行前の一般経路。旧CTSをキャンセル・破棄し、新しいCTSへ差し替える。
        /// </summary>
        public static void CancelAndRenewCts(ref CancellationTokenSource cts)
        {
            // A null field is allowed and simply receives a new source.
            cts?.Cancel();
            cts?.Dispose();
            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// <see cref="CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, CancellationToken)"/>の薄いラッパー。
        /// 既存UniTaskメソッドのtokenへ渡し、破棄条件でキャンセルされない経路を作らない目的専用。
        /// 戻り値はusingスコープで破棄すること。
        /// </summary>
        public static CancellationTokenSource LinkDestroyCts(this MonoBehaviour owner, CancellationTokenSource cts)
        {
            // The linked source cancels when either cts or the owner's destroy token cancels; a
            // null cts throws at cts.Token.
            return CancellationTokenSource.CreateLinkedTokenSource(cts.Token, owner.GetCancellationTokenOnDestroy());
        }
    }
}
