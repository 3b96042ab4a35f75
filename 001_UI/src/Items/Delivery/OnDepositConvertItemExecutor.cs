/*
 * Holds buffs that can change a deposited item's ID or its count. ExecuteConvertID and
 * ExecuteConvertCount consult the buffs in the order they were added. The constructor subscribes
 * to GameStateManager.OnDestroyed, so a GameStateManager instance must exist when the object is
 * built. After Dispose, both conversions return their input unchanged.
 */
using System;
using System.Collections.Generic;
using Items.ValueCountSettings;
using R3;
using UnityEngine;

namespace Items.Delivery
{
    public class OnDepositConvertItemExecutor : IDisposable
    {
        /// <summary>このインスタンスの終了Bool</summary>
        private bool _isRunning;

        /// <summary>Convert実行用Buffリスト</summary>
        private readonly List<Buff.Interface.IOnDepositConvertItemID> _buffsItemID;

        private readonly List<Buff.Interface.IOnDepositConvertItemCount> _buffsCount;

        /// <summary>
        /// Ties this object's Dispose to the game state manager's destruction, and is itself
        /// disposed in Dispose.
        /// </summary>
        private readonly IDisposable _gameEndDisposable;

        public OnDepositConvertItemExecutor()
        {
            _isRunning = true;
            // The subscription is also bound to the manager's lifetime through AddTo.
            _gameEndDisposable = GameState.GameStateManager.Instance.OnDestroyed.Subscribe(_ => { Dispose(); })
                .AddTo(GameState.GameStateManager.Instance);
            _buffsItemID = new List<Buff.Interface.IOnDepositConvertItemID>();
            _buffsCount = new List<Buff.Interface.IOnDepositConvertItemCount>();
        }

        /// <summary>
        /// Clearing _isRunning makes every later conversion a pass-through, whether Dispose came
        /// from the subscription or was called directly.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
            _buffsCount?.Clear();
            _gameEndDisposable?.Dispose();
        }

        /// <summary>Convert実行buffリストに追加</summary>
        /// <param name="buff">デバフ含むbuff</param>
        public void AddBuff(Buff.Interface.IOnDepositConvertItemID buff)
        {
            _buffsItemID.Add(buff);
        }

        /// <summary>Convert実行buffリストから削除</summary>
        /// <param name="buff">デバフ含むbuff</param>
        public void RemoveBuff(Buff.Interface.IOnDepositConvertItemID buff)
        {
            _buffsItemID.Remove(buff);
        }

        public void AddBuff(Buff.Interface.IOnDepositConvertItemCount buff)
        {
            _buffsCount.Add(buff);
        }

        public void RemoveBuff(Buff.Interface.IOnDepositConvertItemCount buff)
        {
            _buffsCount.Remove(buff);
        }

        /// <summary>itemID変換</summary>
        /// <param name="itemID">変換前のid</param>
        /// <returns>変換後のid</returns>
        public string ExecuteConvertID(string itemID)
        {
            return ExecuteConvertID(itemID, out _);
        }

        /// <summary>
        /// The first active buff that returns a different ID decides the result, and later buffs
        /// are not asked. The flag is true only when that winning buff implements
        /// ISlimePlanSmelterConversion; it stays false when the ID is unchanged.
        /// </summary>
        public string ExecuteConvertID(string itemID, out bool isSlimePlanSmelterConversion)
        {
            isSlimePlanSmelterConversion = false;
            if (!_isRunning) return itemID;
            foreach (Buff.Interface.IOnDepositConvertItemID buff in _buffsItemID)
            {
                if (buff.IsActive())
                {
                    var convertedItemID = buff.GetNewID(itemID);
                    // An active buff that returns the same ID does not end the search; the next
                    // buff is tried.
                    if (convertedItemID != itemID)
                    {
                        isSlimePlanSmelterConversion = buff is Buff.Interface.ISlimePlanSmelterConversion;
                        return convertedItemID;
                    }
                }
            }
            return itemID;
        }

        /// <summary>
        /// Unlike the ID conversion, the first active count buff decides the result even when it
        /// returns the same count, and later count buffs are never asked.
        /// </summary>
        public int ExecuteConvertCount(string itemID, int currentCount)
        {
            if (!_isRunning) return currentCount;
            foreach (Buff.Interface.IOnDepositConvertItemCount buff in _buffsCount)
            {
                if (buff.IsActive())
                {
                    var convertedCount = buff.GetNewCount(itemID, currentCount);
                    return convertedCount;
                }
            }

            return currentCount;
        }
    }
}
