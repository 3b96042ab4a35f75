/*
 * Prices and carries out the purchase of parent grids. The price tag kind comes from the biome
 * unless overridden, and the amount is a running price that grows after each paid purchase; an
 * active free-land buff makes it zero. A purchase consumes the price from the game's tag recorder,
 * marks the grid owned, raises OnPurchased and then runs the matching buff executor. Grids can
 * also be owned without any of the price or buff effects.
 */
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Biome;
using Player;
using R3;
using UnityEngine;

namespace Map.Ownership
{
    public class LandPurchaseManager
    {
        /// <summary>
        /// A single TagCount is reused by every GetPrice call, so a returned price changes the next
        /// time GetPrice runs, including through CanPurchase.
        /// </summary>
        private readonly TagCount _gotPrice =
            new("Cash", 0);

        private readonly LandPriceMaster _landPriceMaster;
        private readonly Subject<ParentGrid> _onPurchased = new();
        private readonly GridManager _gridManager;

        public OnLandPurchaseExecutor OnLandPurchaseExecutor { get; }
        public bool IsPriceFree => OnLandPurchaseExecutor.IsActiveSetLandPriceFree();
        public int PriceWithoutFree => _currentPrice;
        public int OwnCount { get; private set; } = 1; // 初期地で0はあり得ない
        public Observable<ParentGrid> OnPurchased => _onPurchased;
        
        private int _currentPrice;
        
        /// <summary>
        /// 購入時に消費する貨幣の種類をEnvironmentBuffなどから上書きするなら
        /// デフォルト値以外を設定する。初期化時などには"None"のままにしておく。
        /// </summary>
        private string _overwrittenPriceTagKind = "None";

        public LandPurchaseManager(GridManager gridManager)
        {
            _gridManager = gridManager;
            _landPriceMaster = new(GameState.StaticStateHolders.CurrentDifficulty.Get);
            _currentPrice = ClampPrice(_landPriceMaster.InitialPrice);
            OnLandPurchaseExecutor = new();
        }

        public void AddPrice(int priceAdd)
        {
            _currentPrice = ZALRALIAParamLimits.AddAndClampInt(
                _currentPrice, priceAdd, ZALRALIAParamLimits.LAND_PRICE_MIN, ZALRALIAParamLimits.LAND_PRICE_MAX);
        }

        public void MultiplyPrice(int multiplier)
        {
            _currentPrice = ZALRALIAParamLimits.MultiplyAndClampInt(
                _currentPrice, multiplier, ZALRALIAParamLimits.LAND_PRICE_MIN, ZALRALIAParamLimits.LAND_PRICE_MAX);
        }

        public void SetOverwrittenPriceKind(string tagKind)
        {
            _overwrittenPriceTagKind = tagKind;
        }

        public TagCount GetPrice(BiomeType biomeType)
        {
            // Any value other than "None" replaces the tag kind for every biome until it is set
            // back to "None".
            var priceTag = _overwrittenPriceTagKind == "None"
                ? _landPriceMaster.GetTag(biomeType)
                : _overwrittenPriceTagKind;
            // 購入時は消費するので名前は「Price」
            _gotPrice.SetTagKind(priceTag);
            _gotPrice.SetCount(IsPriceFree ? 0 : _currentPrice);
            return _gotPrice;
        }

        public bool CanPurchase(Vector2Int parentGridAddress)
        {
            var parentGrid = _gridManager.GetParentGrid(parentGridAddress);
            if (parentGrid == null)
            {
                return false;
            }
            // Checks only that the recorder holds enough; nothing is consumed here.
            var price = GetPrice(parentGrid.Biome);
            var tagsRecorder = GameState.GameStateManager.Instance.GetTagsRecorder();
            return tagsRecorder.IsEnoughCount(price);
        }

        public bool IsOwn(Vector2Int parentGridAddress)
        {
            var parentGrid = _gridManager.GetParentGrid(parentGridAddress);
            if (parentGrid == null)
            {
                return false;
            }
            return parentGrid.IsOwn;
        }

        public void PurchaseGrid(Vector2Int parentGridAddress)
        {
            var parentGrid = _gridManager.GetParentGrid(parentGridAddress);
            if (parentGrid == null)
            {
                return;
            }
            if (IsPriceFree)
            {
                PurchaseByFree(parentGrid);
            }
            else
            {
                PurchaseByCost(parentGrid);
            }
        }

        /// <summary>
        /// プレイ中の配置物から戻したグリッドのGridDataだけを、
        /// 購入値を変えずに戻す。単発購入遷移ではOnLandPurchaseExecutorは実行されない。
        /// </summary>
        public bool OwnGridWithoutPurchaseEffects(ParentGrid grid)
        {
            if (grid == null || grid.IsOwn)
            {
                return false;
            }

            // Counts and announces the grid like a purchase, but the price, the multiplier and all
            // buffs stay untouched.
            grid.Own(_gridManager.GetMapObjectDictionary());
            OwnCount++;
            _onPurchased.OnNext(grid);
            return true;
        }

        /// <summary>
        /// The free path never multiplies the running price. It runs only the free-purchase buffs,
        /// which receive no price or biome.
        /// </summary>
        private void PurchaseByFree(ParentGrid grid)
        {
            var biome = grid.Biome;
            var price = GetPrice(biome);
            
            if (!TryPurchase(grid, price))
            {
                return;
            }
            
            OwnCount++;
            _onPurchased.OnNext(grid);
            OnLandPurchaseExecutor.ExecuteFree();
        }

        private void PurchaseByCost(ParentGrid grid)
        {
            var biome = grid.Biome;
            var price = GetPrice(biome);
            
            if (!TryPurchase(grid, price))
            {
                return;
            }
            
            // The price object passed to the buffs was filled before this multiply, so they see
            // the amount just paid. For example, paying 50 with multiplier 3 passes 50 and leaves
            // the next price at 150.
            MultiplyPrice(_landPriceMaster.MultiplierPerPurchase);
            OwnCount++;
            _onPurchased.OnNext(grid);
            OnLandPurchaseExecutor.Execute(price, biome);
        }

        private bool TryPurchase(ParentGrid grid, TagCount price)
        {
            // Ownership is granted only after the cost is consumed. A failed consume leaves the
            // grid, OwnCount and the price unchanged.
            if (!GameState.GameStateManager.Instance.GetTagsRecorder().TryConsume(price))
            {
                return false;
            }

            grid.Own(_gridManager.GetMapObjectDictionary());            
            return true;
        }

        private static int ClampPrice(long price)
        {
            // Clamps the starting price into the land price range before it becomes the running
            // int.
            return ZALRALIAParamLimits.ClampInt(price, ZALRALIAParamLimits.LAND_PRICE_MIN, ZALRALIAParamLimits.LAND_PRICE_MAX);
        }
    }
}
