/*
 * Records which global addresses have already produced a recipe-success or a rejection
 * notification, using two independent sets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Input.PlayerAction
{
    /// <summary>
    /// 配置通知を、UI、プロンプトのスコープ、長押しジェスチャーと独立した
    /// 状態として管理します。
    /// </summary>
    public sealed class PasteGestureNotificationState
    {
        readonly HashSet<Vector2Int> _recipeSuccessAddresses = new HashSet<Vector2Int>();
        readonly HashSet<Vector2Int> _rejectedAddresses = new HashSet<Vector2Int>();

        public void Reset()
        {
            // Both sets are cleared together, so each address can notify again after a Reset.
            _recipeSuccessAddresses.Clear();
            _rejectedAddresses.Clear();
        }

        /// <summary>
        /// 配置が成功したグローバルアドレスを、初回だけ記録します。
        /// </summary>
        public bool TryRegisterRecipeSuccess(Vector2Int globalAddress)
        {
            // Returns false for a repeated address, which lets callers notify once per address
            // until Reset.
            return _recipeSuccessAddresses.Add(globalAddress);
        }

        public bool TryRegisterRejection(Vector2Int globalAddress)
        {
            // Works the same way as recipe success but uses its own set, so one address can
            // register both.
            return _rejectedAddresses.Add(globalAddress);
        }
    }
}
