/*
 * Passes a TagCount through every active registered buff in turn, each buff receiving the previous
 * buff's output. DeliveryDepositor calls this when it converts tags. Before Start and after
 * OnDestroy the input comes back unchanged.
 */
using System.Collections.Generic;
using Items.ValueCountSettings;
using UnityEngine;

namespace Items.Delivery
{
    public class OnDepositConvertTagExecutor : MonoBehaviour
    {
        /// <summary>実行用Buffリスト</summary>
        private readonly List<Buff.Interface.IOnDepositConvertTag> _buffs = new List<Buff.Interface.IOnDepositConvertTag>();

        private bool _isRunning;

        /// <summary>
        /// Until Start runs, ExecuteConvert returns tags untouched.
        /// </summary>
        private void Start()
        {
            _isRunning = true;
        }

        private void OnDestroy()
        {
            _isRunning = false;
            _buffs?.Clear();
        }
        
        public struct ConvertOnDepositParams
        {
            public readonly List<string> typeFrom;
            public readonly string typeTo;
            public readonly int countThreshold;
            public readonly float convertRatio;

            public ConvertOnDepositParams(List<string> typeFrom, string typeTo, int countThreshold,float convertRatio)
            {
                this.typeFrom = typeFrom;
                this.typeTo = typeTo;
                this.countThreshold = countThreshold;
                this.convertRatio = convertRatio;
            }
        }

        public void AddBuff(Buff.Interface.IOnDepositConvertTag buff)
        {
            _buffs.Add(buff);
        }

        public void RemoveBuff(Buff.Interface.IOnDepositConvertTag buff)
        {
            _buffs.Remove(buff);
        }


        /// <summary>
        /// Results chain in the order buffs were added. For example, if buff A turns X into Y and
        /// buff B turns Y into Z, the output is Z; swapping the order leaves Y.
        /// </summary>
        public TagCount ExecuteConvert(TagCount tagCount)
        {
            if(!_isRunning) return tagCount;
            foreach (var buff in _buffs)
            {
                if (buff.IsActive())
                {
                    tagCount = buff.Convert(tagCount);
                }
            }
            return tagCount;
        }
    }
}
