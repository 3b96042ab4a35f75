/*
 * Models a safe as a harvestable object that counts successful harvests. At 50 it replaces itself
 * with the opened safe through the HarvestableConverter. The constructor registers SafeOpened as
 * the replacement target, bound to the pivot's destroy token, and records the safe's ID, patron
 * and Common rarity. SafeOpenedObject adds no behaviour of its own.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Harvestable;
using Map.Directions;
using Map.MapObjects.PureClass.UniqueObjects;
using Pact.Pacts.WandPacts;

namespace Map.MapObjects.PureClass
{
    public class SafeObject : HarvestableObject, IUniqueObject
    {
        private readonly HarvestableConverter _converter;
        public Rarity Rarity { get; }
        public Patron Patron { get; }
        public string ID { get; }

        /// <summary>
        /// Number of counted harvests needed before the safe opens.
        /// </summary>
        private const int OpenCount = 50;
        private int _currentHarvestedCount;
        
        public SafeObject(HarvestableObjectArgs args) : base(args)
        {
            _converter = args.HarvestableConverter;
            Rarity = Rarity.Common;
            ID=args.Type.ToString();
            Patron = (Patron)UniqueObjectIDs.GetSafeIndex(ID);
            _converter.SetPostReplaceHarvestableAsync(
                HarvestableType.SafeOpened,
                HarvestableType.SafeOpened.ToString(),
                pivot.GetCancellationTokenOnDestroy()).Forget();

            UniqueObjectRarities.SetRarity(ID, Rarity);
        }
        
        public override bool TryHarvestOut(Direction4 dir, Items.ValueCountSettings.ItemCount itemCount)
        {
            if (!base.TryHarvestOut(dir, itemCount))
            {
                return false;
            }

            // Even after the base harvest has succeeded, an item ID of "None" is reported as a
            // failure and not counted.
            if (itemCount.ItemID == "None")
            {
                return false;
            }

            CheckOpen();
            return true;
        }
        
        private void CheckOpen()
        {
            _currentHarvestedCount++;
            // The check is >=, so the 50th harvest and every later counted harvest each start
            // another replacement call.
            if (_currentHarvestedCount >= OpenCount)
            {
                OnOpen().Forget();
            }
        }
        
        private async UniTask OnOpen()
        {
            // The replacement is bound to the game state manager's lifetime rather than to this
            // pivot.
            var token = GameStateManager.Instance.GetCancellationTokenOnDestroy();
            await _converter.ExecuteHarvestableReplace(this, token);
        }
    }
    
    public class SafeOpenedObject : HarvestableObject
    {
        public SafeOpenedObject(HarvestableObjectArgs args) : base(args)
        {
            
        }
    }
}
