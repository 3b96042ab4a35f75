/*
 * Base class for a selectable lease. It holds the validated LeaseProperty (ID, patron and base
 * progress increase), exposes the rewards a subclass supplies, and tracks whether the lease has
 * been executed. LeaseManager reads BaseProgressIncrease and the rewards and then calls MarkUsed.
 * LeasePool uses IsUsed to keep executed leases out of its deck.
 */
using System;
using System.Collections.Generic;
namespace Lease
{
    public abstract class LeaseBase
    {
        /// <summary>
        /// Set only by MarkUsed and never cleared. LeasePool.RollAll returns a lease to the deck
        /// only while this is false.
        /// </summary>
        public bool IsUsed { get; private set; }

        private readonly LeaseProperty _property;

        /// <summary>
        /// Cache for GetDescription. The flag marks it as filled, not a null check, so a null
        /// description is also generated only once.
        /// </summary>
        private string _description;
        private bool _isGeneratedDescription;

        /// <summary>
        /// 報酬リストを取得する
        /// </summary>
        public abstract IReadOnlyList<Items.IRewards.IReward> GetRewards();


        /// <summary>
        /// LeaseIDを取得する
        /// </summary>
        public string GetLeaseID() => _property.LeaseID;

        /// <summary>
        /// 説明文を生成する
        /// </summary>
        protected abstract string GenerateDescription();



        /// <summary>
        /// パトロンを取得する
        /// </summary>
        public BaseSystem.Patron GetPatron() => _property.Patron;

        /// <summary>
        /// 基礎進行度増加量を取得する
        /// </summary>
        public int BaseProgressIncrease => _property.BaseProgressIncrease;

        /// <summary>
        /// リースを実行済みとしてマークする
        /// </summary>
        public void MarkUsed() => IsUsed = true;

        /// <summary>
        /// Generates the text on the first call and returns the cached text on later calls. The
        /// constructor does not call GenerateDescription, so subclass fields assigned after
        /// base(property) are already set when it runs.
        /// </summary>
        public string GetDescription()
        {
            if (!_isGeneratedDescription)
            {
                _description = GenerateDescription();
                _isGeneratedDescription = true;
            }
            return _description;
        }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected LeaseBase(LeaseProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            // IDs must match LeaseIDs exactly: "FreeLand" is accepted, while "freeland" throws.
            if (!LeaseIDs.IsDefined(property.LeaseID))
                throw new ArgumentException("A registered stable LeaseID is required.", nameof(property));

            _property = property;
        }
    }
}
