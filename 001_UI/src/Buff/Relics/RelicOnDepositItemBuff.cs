using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Fams;
using Items.Delivery;
using Items.ValueCountSettings;
using Player;
using System.Collections.Generic;

namespace Buff.Relics
{
    /// <summary>
    /// レリック⇒リソースのブランクに素材がデリバリーされたとき記録を発火する
    /// </summary>
    public class RelicOnDepositItemBuff : BuffOverZeroActivateBase,IRelic, IOnDepositItemBuff
    {
        /// <summary>
        /// 消費済みバフのレファレンス
        /// </summary>
        readonly string _recordBuffTagID;
        /// <summary>
        /// Tuple(アイテムカタログID,増減値)
        /// </summary>
        readonly Dictionary<string,int> _targetItemIDs;
        /// <summary>
        /// レリック1回の発動で記録が付与される回数の指定
        /// </summary>
        readonly  int _recordTimesPerRelicCount;
        /// <summary>
        /// 交換所での納品数指定
        /// </summary>
        readonly int _targetCount;
        /// <summary>
        /// LWF演出で使用する持続時間
        /// </summary>
        float _effectDuration;

        /// <summary>
        /// 記録ポイント付与回数 Lv1
        /// </summary>
        public const int Lv1 = 10;
        /// <summary>
        /// 記録ポイント付与回数 Lv2
        /// </summary>
        public const int Lv2 = 100;
        /// <summary>
        /// 記録ポイント付与回数 Lv3
        /// </summary>
        public const int Lv3 = 100;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="recordBuffTagID">記録先のバフタグID</param>
        /// <param name="targetItemIDs">対象のアイテムIDと増減数指定</param>
        /// <param name="executor">納品イベント</param>
        /// <param name="tagID">バフタグのID</param>
        /// <param name="recorder">バフタグレコーダー</param>
        public RelicOnDepositItemBuff(string recordBuffTagID,Dictionary<string, int> targetItemIDs, OnDepositRecordExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _recordBuffTagID = recordBuffTagID;
            _targetItemIDs = targetItemIDs;
            // Registering here means the executor holds this relic from construction on; nothing
            // in this class removes it again.
            executor.AddBuff(this);
        }

        /// <summary>
        /// 指定の納品物が記録の増減値をいくつにするか示す
        /// </summary>
        /// <returns></returns>
        public int GetAddBuffCount(ItemCount deliveredItem)
        {
            // With zero or fewer relics held, every delivery yields 0, so ExecuteAddBuff is given
            // nothing to scale.
            int currentBuffCount = GetCurrentBuffCount();
            if (currentBuffCount <= 0)
            {//0なら何もしない
                return default;
            }

            // Items not in the map give 0. A mapped value may be negative to lower the record
            // rather than raise it.
            return _targetItemIDs.GetValueOrDefault(deliveredItem.ItemID);
        }

        public void ExecuteAddBuff(int addBuffCount)
        {
            //消費済みバフへの記録の加算処理
            var consumedRecorder = GetTagRecorder();
            // The per-item delta is multiplied by the relics currently held. For example, a delta
            // of 3 with 4 relics adds 12 to the record tag.
            consumedRecorder.AddRecord(new TagCount(_recordBuffTagID, addBuffCount * GetCurrentBuffCount()));
        }
    }
}
