/*
 * Base for summon strategies that loads the familiar pivot prefab and the preview prefab through
 * AddressablesLoader and remembers the familiar's address. Subclasses implement ExecuteSummonAsync
 * and call CheckLoaded first, so LoadFam and LoadPreview must both have completed before a summon.
 * Each load sets its flag only after its await finishes.
 */
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Map.Directions;
using Map.MapObjects.PureClass;
using UI.Cursor;
using UnityEngine;

namespace Fams.Summon.Strategy
{
    /// <summary>
    /// ファミリア召喚のストラテジーパターン用インターフェース
    /// 各召喚方式の実装によって異なる
    /// </summary>
    public abstract class SummonStrategyBase : ISummonStrategy
    {
        GameObject _previewPrefab;
        bool _isLoadedPreview = false;
        protected GameObject famPivotPrefab;
        protected string famPivotAddress;
        bool _isLoadedFam = false;
        
        public async UniTask<GameObject> LoadFam(string address)
        {
            // The address is stored before the await, so GetFamAddress already returns it while
            // the load is pending.
            famPivotAddress = address;
            var famPrefab = await AddressablesLoader.LoadAssetAsync<GameObject>(address);
            famPivotPrefab = famPrefab;
            _isLoadedFam = true;
            return famPrefab;
        }

        public async UniTask<GameObject> LoadPreview(string address)
        {
            var previewPrefab = await AddressablesLoader.LoadAssetAsync<GameObject>(address);
            _previewPrefab = previewPrefab;
            _isLoadedPreview = true;
            return previewPrefab;
        }
        
        public abstract UniTask<FamObject> ExecuteSummonAsync(CursorHitChecker cursorHitChecker, FamType famType, Direction4 placementDirection);

        public GameObject GetFamPrefab()
        {
            return famPivotPrefab;
        }

        public GameObject GetPreviewPrefab()
        {
            return _previewPrefab;
        }

        public string GetFamAddress()
        {
            return famPivotAddress;
        }

        protected bool CheckLoaded()
        {
            // The flags are only ever set to true, so after one successful load of each this stays
            // true even during a later reload.
            if (!_isLoadedFam)
            {
                return false;
            }
            if (!_isLoadedPreview)
            {
                return false;
            }
            return true;
        }
    }
}
