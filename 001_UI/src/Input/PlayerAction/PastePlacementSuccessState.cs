/*
 * Records, for the current gesture generation only, the addresses where a placement succeeded. A
 * new gesture resets the record, and any query or registration with another generation returns
 * false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Input.PlayerAction
{
    /// <summary>
    /// 長押しの複数回配置ですでに成功値を観測した枠を、UI長押し表示の制御から独立して
    /// 保持する状態。制御処理がUI状態の変更に応じて再実行されても、登録済み枠を
    /// 再配置してしまうことを防ぎます。
    /// </summary>
    public sealed class PastePlacementSuccessState
    {
        readonly HashSet<Vector2Int> _succeededAddresses = new HashSet<Vector2Int>();
        /// <summary>
        /// Null before the first BeginGesture, so every query fails until then.
        /// </summary>
        int? _gestureGeneration;

        public void BeginGesture(int gestureGeneration)
        {
            _gestureGeneration = gestureGeneration;
            // Successes from an earlier gesture are dropped.
            _succeededAddresses.Clear();
        }

        public bool HasSucceeded(int gestureGeneration, Vector2Int address)
        {
            return _gestureGeneration == gestureGeneration &&
                (_succeededAddresses.Contains(address));
        }

        public bool TryRegisterSuccess(int gestureGeneration, Vector2Int address)
        {
            // Returns false for a stale generation or for an address already recorded.
            return _gestureGeneration == gestureGeneration && _succeededAddresses.Add(address);
        }
    }
}
