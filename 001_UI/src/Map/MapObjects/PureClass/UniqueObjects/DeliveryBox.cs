/*
 * Defines the delivery box, a Rare, Gehenna unique object built on the portal base with true
 * passed as its final flag. Its constructor registers the inherited depositor as the main delivery
 * depositor. Also defines the struct that carries the three deposit executors into that base.
 */
using BaseSystem;
using Utility.Localization;
using Items.Delivery;
using Map.FieldItem;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public class DeliveryBox : PortalObjectBase, IUniqueObject
    {
        public Rarity Rarity => Rarity.Rare;

        public Patron Patron => Patron.Gehenna;
        public string ID { get; }

        public DeliveryBox(string uniqueObjectID, GameObject pivot, DeliveryDepositorExecutors executors, ConveyorTransportManager conveyorTransportManager) : 
        base(uniqueObjectID, pivot, executors, conveyorTransportManager, true)
        {
            DeliveryDepositor.SetMainDepositor(depositor);
            ID = uniqueObjectID;
        }
        
        /// <summary>
        /// Always shows the Gehenna face icon, regardless of the base icon provider.
        /// </summary>
        public override Sprite GetIcon()
        {
            return Patrons.GetFaceIcon(Patron.Gehenna);
        }
    }

    /// <summary>
    /// Bundles the convert, record and lottery executors so they pass to the portal base as one
    /// argument.
    /// </summary>
    public struct DeliveryDepositorExecutors
    {
        public readonly OnDepositConvertTagExecutor convertExecutor;
        public readonly OnDepositRecordExecutor recordExecutor;
        public readonly OnDepositLotteryExecutor lotteryExecutor;

        public DeliveryDepositorExecutors(OnDepositConvertTagExecutor convertExecutor, 
        OnDepositRecordExecutor recordExecutor, OnDepositLotteryExecutor lotteryExecutor)
        {
            this.convertExecutor = convertExecutor;
            this.recordExecutor = recordExecutor;
            this.lotteryExecutor = lotteryExecutor;
        }
    }
}
