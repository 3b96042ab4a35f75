/*
 * Buff contracts: IBuff gives a buff's current count and tag id, and the other interfaces add
 * hooks for moments such as harvest, deposit, grant, intervals, land purchase, mining, order
 * completion and repayment. IActivateOverZero adds Activate, Inactivate and IsActive to IBuff, and
 * ILoseCount, IOnInterval, IOnOrderComplete and every IOnDeposit interface except
 * IOnDepositLottery build on it. IOnAllHarvest, IOnCritHarvest, IOnGrant, IOnLandPurchase,
 * IOnLandPurchaseFree, IOnMinedItem and IOnRepayment extend nothing, so a class can add them
 * alongside an IBuff-based interface.
 */
namespace Buff.Interface
{
    /// <summary>
    /// バフ共通IF
    /// </summary>
    public interface IBuff
    {
        int GetCurrentBuffCount();
        string GetTagID();
    }

    /// <summary>
    /// 個数が0を超えた際に有効化されるバフIF
    /// </summary>
    public interface IActivateOverZero : IBuff
    {
        void Activate();
        void Inactivate();
        bool IsActive();
    }

    /// <summary>
    /// 時間経過で個数を失うバフIF
    /// </summary>
    public interface ILoseCount : IActivateOverZero, IBuff
    {
        /// <summary>
        /// TagCount tied to the per-tick loss; LoseCount takes no arguments, so no amount is passed
        /// to it.
        /// </summary>
        Items.ValueCountSettings.TagCount OnTickLoseCount { get; }
        void LoseCount();
    }

    /// <summary>
    /// 収穫時の処理IF
    /// </summary>
    public interface IOnAllHarvest
    {
        void OnHarvest(int repeatTimes);
    }

    /// <summary>
    /// クリティカル収穫時の処理IF
    /// </summary>
    public interface IOnCritHarvest
    {
        void OnCrit(int repeatTimes);
    }

    /// <summary>
    /// デポジット時にアイテム個数を変換するIF
    /// </summary>
    public interface IOnDepositConvertItemCount : IActivateOverZero, IBuff
    {
        /// <summary>
        /// Receives the item id and its current count, and returns the count to use instead.
        /// </summary>
        int GetNewCount(string itemID, int currentCount);
    }

    /// <summary>
    /// デポジット時にアイテムIDを変換するIF
    /// </summary>
    public interface IOnDepositConvertItemID : IActivateOverZero, IBuff
    {
        string GetNewID(string id);
    }

    /// <summary>
    /// デポジット時にタグを変換するIF
    /// </summary>
    public interface IOnDepositConvertTag : IActivateOverZero, IBuff
    {
        Items.ValueCountSettings.TagCount Convert(Items.ValueCountSettings.TagCount valueCount);
    }

    /// <summary>
    /// デポジット時に追加のバフタグを生成するIF
    /// </summary>
    public interface IOnDepositExtraBuffTag : IActivateOverZero, IBuff
    {
        /// <summary>
        /// GetRecordCount returns the int this takes, so a delivered tag can become an extra
        /// TagCount in two steps.
        /// </summary>
        Items.ValueCountSettings.TagCount GetExtraTagCount(int recordCount);
        int GetRecordCount(Items.ValueCountSettings.TagCount deliveredTag);
    }

    /// <summary>
    /// デポジット時に追加のリソースタグを生成するIF
    /// </summary>
    public interface IOnDepositExtraResourceTag : IActivateOverZero, IBuff
    {
        /// <summary>
        /// A yes/no test on a TagCount, paired with GetExtraTagCount, which maps a TagCount to the
        /// extra TagCount.
        /// </summary>
        bool WillCreateExtraTag(Items.ValueCountSettings.TagCount tagCount);
        Items.ValueCountSettings.TagCount GetExtraTagCount(Items.ValueCountSettings.TagCount recordCount);
    }

    /// <summary>
    /// アイテムのデポジットでバフを加算するIF
    /// </summary>
    public interface IOnDepositItemBuff : IActivateOverZero, IBuff
    {
        void ExecuteAddBuff(int addBuffCount);
        /// <summary>
        /// Its int result has the same type that ExecuteAddBuff takes.
        /// </summary>
        int GetAddBuffCount(Items.ValueCountSettings.ItemCount deliveredItem);
    }

    /// <summary>
    /// デポジット時の抽選IF
    /// </summary>
    public interface IOnDepositLottery : IBuff
    {
        void ExecuteHit();
        bool IsHitLottery(string deliveredItemID, int deliveredCount);
        /// <summary>
        /// IsActive is declared here because this interface extends only IBuff, not
        /// IActivateOverZero.
        /// </summary>
        bool IsActive();
    }

    /// <summary>
    /// 付与時の処理IF
    /// </summary>
    public interface IOnGrant
    {
        void OnGrant(int grantCount);
    }

    /// <summary>
    /// 一定間隔で実行されるバフIF
    /// </summary>
    public interface IOnInterval : IActivateOverZero, IBuff
    {
        /// <summary>
        /// Adds the given delta; IsReady, OnExecute and ResetTime together make up one interval
        /// cycle.
        /// </summary>
        void AddTime(float deltaTime);
        bool IsReady();
        void OnExecute();
        void ResetTime();
    }

    /// <summary>
    /// 土地購入時の処理IF
    /// </summary>
    public interface IOnLandPurchase
    {
        void Execute(Items.ValueCountSettings.TagCount landPrice, Map.Biome.BiomeType biome);
    }

    /// <summary>
    /// 無料での土地購入時の処理IF
    /// </summary>
    public interface IOnLandPurchaseFree
    {
        void Execute();
    }

    /// <summary>
    /// 採掘時の処理IF
    /// </summary>
    public interface IOnMinedItem
    {
        void OnMinedItem(int itemCount);
    }

    /// <summary>
    /// 注文完了時の処理IF
    /// </summary>
    public interface IOnOrderComplete : IActivateOverZero, IBuff
    {
        void Execute(Items.Delivery.ResourceTagsRecorder recorder, Items.Orders.IOrder completedOrder);
    }

    /// <summary>
    /// 返済時の処理IF
    /// </summary>
    public interface IOnRepayment
    {
        void Execute();
    }

    /// <summary>
    /// レアドロップ率を上書きするバフIF
    /// </summary>
    public interface IOverrideRareDropChance : IBuff
    {
        /// <summary>
        /// Declared directly because this interface extends only IBuff; unlike IActivateOverZero,
        /// it has no IsActive.
        /// </summary>
        void Activate();
        void Inactivate();
    }
}
