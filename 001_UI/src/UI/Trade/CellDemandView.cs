/*
 * Renders one trade demand entry in a cell that holds two alternative layouts: a common one for an
 * item or tag count, and a recipe one. After any Set call only one of the two roots is active. The
 * three SetCommon overloads all end in the sprite-and-count overload, and the two data-based ones
 * then wire a hover info panel keyed by the demanded ID. Every Set path, and Clear, finishes in
 * SetSatisfied, which keeps IsSatisfied, both toggles and the frame colour in step. The hover
 * panel is looked up in a fixed order and may come from a static cache shared by all cells.
 */
using Items.Craft;
using TMPro;
using UI.SelectableWindow.Cell;
using Items;
using Items.Tag;
using Sounds;
using UI.Information;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.UI;
using Pact;
using System;
using Map.MapObjects;
using Map.MapObjects.PureClass.UniqueObjects;
using Map;
using Utility.StringFormatter;
using Items.ValueCountSettings;
using BaseSystem;
using Utility.ZALRALIAApp;
using Utility.Localization;

namespace UI.Trade
{
    /// <summary>
    /// 交易計画/依頼を1件表示するセルView。
    /// 共通(アイテム・タグ)とレシピを同一prefab内で切り替え、
    /// 未達時は枠・toggleを赤表示する
    /// </summary>
    public class CellDemandView : MonoBehaviour
    {
        [SerializeField] private GameObject _commonRoot;
        [SerializeField] private GameObject _recipeRoot;
        [SerializeField] private CellComponents _commonCell;
        [SerializeField] private TextMeshProUGUI _commonCurrentCountTMP;
        [SerializeField] private TextMeshProUGUI _commonGoalCountTMP;
        [SerializeField] private TextMeshProUGUI _commonDescriptionTMP;
        [SerializeField] private Image _frameImage;
        [SerializeField] private Toggle _commonSatisfiedToggle;
        [SerializeField] private Toggle _recipeSatisfiedToggle;
        [SerializeField] private CellRecipeThumbnailWithFamIconComponents _recipeThumbnail;
        [SerializeField] private InfoPrefabController _commonInfoPrefab;

        /// <summary>
        /// Shared by every instance. It is filled the first time a cell without its own or a child
        /// info panel finds one in the scene, and it is reused afterwards without searching again.
        /// </summary>
        private static InfoPrefabController _fallbackInfoPrefab;

        /// <summary>現在充足状態かどうか</summary>
        public bool IsSatisfied { get; private set; }

        /// <summary>
        /// Raycast targets are turned off here and again in OnValidate, so the frame and cell image
        /// do not catch pointer hits at runtime. The serialized objects also keep that setting
        /// whenever inspector values change.
        /// </summary>
        private void Awake()
        {
            SetRaycastTargets(false);
        }

        private void OnValidate()
        {
            SetRaycastTargets(false);
        }

        /// <summary>
        /// アイテム/タグ1件分のdemandを共通表示に描画する
        /// </summary>
        public void SetCommon(Items.IDemands.IDemand demand, string description = null)
        {
            // A null demand hides both layouts through Clear instead of leaving earlier values
            // drawn.
            if (demand == null)
            {
                Clear();
                return;
            }

            string demandedId = demand.GetDemandedID();
            Sprite sprite = ResolveSprite(demandedId);
            // An explicit description wins over the demand's own; passing null falls back to
            // GetDescription.
            SetCommon(sprite, demand.GetCurrentCount(), demand.GetGoalCount(), description ?? demand.GetDescription(), demand.IsSatisfied());
            ConfigureCommonInfoHover(demandedId);
        }

        /// <summary>
        /// ValueCount(表示用に集約済みの値)を共通表示に描画する
        /// </summary>
        public void SetCommon(ValueCount valueCount, int currentCount, string description, bool isSatisfied)
        {
            if (valueCount == null)
            {
                Clear();
                return;
            }

            // The goal here comes from valueCount.Count while the current count is supplied by the
            // caller, so the two numbers can come from different sources.
            SetCommon(valueCount.GetSprite(), currentCount, valueCount.Count, description, isSatisfied);
            ConfigureCommonInfoHover(valueCount.Key?.GetID());
        }

        /// <summary>
        /// スプライトと件数を直接指定して共通表示に描画する
        /// </summary>
        public void SetCommon(Sprite sprite, int currentCount, int goalCount, string description, bool isSatisfied)
        {
            // Activates the object itself and swaps the roots, so the recipe layout never shows
            // together with the common one.
            gameObject.SetActive(true);
            if (_commonRoot)
            {
                _commonRoot.SetActive(true);
            }

            if (_recipeRoot)
            {
                _recipeRoot.SetActive(false);
            }

            if (_commonCell)
            {
                _commonCell.SetImageSprite(sprite);
                // The goal is written both into the cell label and into the separate goal text;
                // only the current count goes through FormatTruncated.
                _commonCell.SetText(NumberFormatter.Format(goalCount));
            }

            if (_commonCurrentCountTMP)
            {
                _commonCurrentCountTMP.text = NumberFormatter.FormatTruncated(currentCount);
            }

            if (_commonGoalCountTMP)
            {
                _commonGoalCountTMP.text = NumberFormatter.Format(goalCount);
            }

            if (_commonDescriptionTMP)
            {
                // Null becomes empty so an earlier description does not stay on screen.
                _commonDescriptionTMP.text = description ?? string.Empty;
            }

            SetSatisfied(isSatisfied);
        }

        /// <summary>
        /// Points the cell image's hover at an info panel showing infoID. It needs a cell image, a
        /// resolvable panel and a non-blank ID, and otherwise leaves the hover untouched.
        /// </summary>
        private void ConfigureCommonInfoHover(string infoID)
        {
            Image targetImage = _commonCell ? _commonCell.GetImage() : null;
            InfoPrefabController infoPrefab = ResolveInfoPrefab();

            // 表示対象が解決できない場合はホバー配線を行わない
            if (!targetImage || !infoPrefab || string.IsNullOrWhiteSpace(infoID))
            {
                return;
            }

            // The panel is filled and then hidden before wiring, so it stays invisible until the
            // activator shows it on hover.
            infoPrefab.SetInfo(infoID, InfoDisplayContext.Runtime);
            infoPrefab.gameObject.SetActive(false);
            PointerHoverInfoActivator.Configure(
                targetImage.gameObject,
                infoPrefab.gameObject,
                InfoDisplayContext.Runtime,
                _commonCell.GetButton(),
                _commonCell.GetGameObject(),
                true,
                infoID);
        }

        /// <summary>
        /// 生成元アイコンと所要素材を持つレシピdemandを描画する
        /// </summary>
        public void SetRecipe(Sprite ownerSprite, Recipe recipe, bool isSatisfied)
        {
            gameObject.SetActive(true);
            if (_commonRoot)
            {
                _commonRoot.SetActive(false);
            }

            if (_recipeRoot)
            {
                _recipeRoot.SetActive(true);
            }

            // Recipe layout only; the common texts and sprite keep their last values while their
            // root is hidden.
            _recipeThumbnail?.SetRecipe(ownerSprite, recipe);
            SetSatisfied(isSatisfied);
        }

        /// <summary>
        /// 充足状態を枠色とtoggleに反映する。未達時は赤（充足時は白）
        /// </summary>
        public void SetSatisfied(bool isSatisfied)
        {
            // The property is stored first, so it reflects the state even when some UI references
            // are unassigned.
            IsSatisfied = isSatisfied;

            // Both toggles are set whichever layout is visible, so switching layouts later already
            // shows the matching state.
            if (_commonSatisfiedToggle)
            {
                _commonSatisfiedToggle.isOn = isSatisfied;
            }

            if (_recipeSatisfiedToggle)
            {
                _recipeSatisfiedToggle.isOn = isSatisfied;
            }

            if (_frameImage)
            {
                _frameImage.color = isSatisfied ? Color.white : ZALRALIAColors.RED_COLOR;
            }
        }

        /// <summary>
        /// 非表示にしてdemand状態をリセットする
        /// </summary>
        public void Clear()
        {
            // Only the two roots are hidden, and the GameObject itself stays active. Because the
            // satisfied state resets to false, the frame turns red.
            if (_commonRoot)
            {
                _commonRoot.SetActive(false);
            }

            if (_recipeRoot)
            {
                _recipeRoot.SetActive(false);
            }

            _recipeThumbnail?.Clear();
            SetSatisfied(false);
        }

        private static Sprite ResolveSprite(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // The item lookup takes precedence; the tag sprite is used only when the item lookup
            // returns null. An empty or null ID gives no sprite at all.
            return ItemParamGetter.GetSprite(id) ?? TagParamGetter.GetSprite(id);
        }

        /// <summary>
        /// Lookup order: the serialized panel, then one under the common cell (inactive included),
        /// then the shared cache, then a scene search that fills the cache.
        /// </summary>
        private InfoPrefabController ResolveInfoPrefab()
        {
            if (_commonInfoPrefab)
            {
                return _commonInfoPrefab;
            }

            InfoPrefabController localPrefab = _commonCell
                ? _commonCell.GetComponentInChildren<InfoPrefabController>(includeInactive: true)
                : null;
            if (localPrefab)
            {
                return localPrefab;
            }

            if (_fallbackInfoPrefab)
            {
                return _fallbackInfoPrefab;
            }

            // The scene search includes inactive objects. The first pass takes the first panel
            // that has no parent or whose parent is active in the hierarchy.
            InfoPrefabController[] prefabs = FindObjectsByType<InfoPrefabController>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (InfoPrefabController prefab in prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                Transform parent = prefab.transform.parent;
                if (!parent || parent.gameObject.activeInHierarchy)
                {
                    _fallbackInfoPrefab = prefab;
                    return _fallbackInfoPrefab;
                }
            }

            // The second pass accepts any non-null panel, so an inactive-parented one is used only
            // when nothing better exists.
            foreach (InfoPrefabController prefab in prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                _fallbackInfoPrefab = prefab;
                return _fallbackInfoPrefab;
            }

            // Null makes ConfigureCommonInfoHover skip the hover wiring.
            return null;
        }

        private void SetRaycastTargets(bool isRaycastTarget)
        {
            SetRaycastTarget(_frameImage, isRaycastTarget);
            if (_commonCell)
            {
                SetRaycastTarget(_commonCell.GetImage(), isRaycastTarget);
            }
        }

        /// <summary>
        /// Unassigned graphics are skipped.
        /// </summary>
        private static void SetRaycastTarget(Graphic graphic, bool isRaycastTarget)
        {
            if (!graphic)
            {
                return;
            }

            graphic.raycastTarget = isRaycastTarget;
        }
    }
}
