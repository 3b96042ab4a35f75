/*
 * Shows one trade object's demands and reward in a panel that sizes its own height to its content.
 * SetTrade builds the views for a new trade. Calling it again with the same object only updates
 * progress. While a trade is set, Update re-reads progress every RefreshFrameInterval frames.
 * Layout work is deferred through _needsLayoutRebuild and done in LateUpdate. Each template is
 * used as view slot 0, and Initialize adds clones until there are MaxDemandCount slots. Those
 * clones come from GenerationOwner, so InitializeGenerationOwner has to run before the first
 * Initialize if the clones should use that owner.
 */
using System;
using System.Collections.Generic;
using Fams;
using Items;
using Items.Craft;
using Items.IDemands;
using Items.Tag;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass.UniqueObjects;
using Pact;
using Pact.MasterData;
using TMPro;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.StringFormatter;

namespace UI.Information
{
	public class InfoTrade : MonoBehaviour, IUIInputGeneratedOwner
	{
		[SerializeField]
		private UIInputView _generationView;
		
		#region Owner

		private UIInputOwner _generatedOwner;
		/// <summary>
		/// An owner passed to InitializeGenerationOwner takes priority; otherwise the serialized
		/// view's owner is used.
		/// </summary>
		UIInputOwner GenerationOwner => _generatedOwner ?? _generationView.GenerationOwner;

		public void InitializeGenerationOwner(UIInputOwner owner)
		{
			if (owner == null) throw new ArgumentNullException(nameof(owner));
			owner.Validate();
			_generatedOwner = owner;
		}
		#endregion

		/// <summary>
		/// This caps both the number of demand definitions shown and the number of recipe and
		/// counts view slots.
		/// </summary>
		private const int MaxDemandCount = 2;
		private const int RefreshFrameInterval = 3;

		[SerializeField]
		private LayoutGroup _layoutGroup;
		[SerializeField]
		private Toggle _demandSatisfiedToggle;
		[SerializeField]
		private CellRecipeThumbnailWithFamIconComponents _demandRecipeTemplate;
		[SerializeField]
		private InfoTradeDemandCountsView _demandCountsTemplate;
		[SerializeField]
		private TMP_Text _rewardOnlyTMP;
		[SerializeField]
		private InfoTradeRewardCountsView _rewardCountsView;
		[SerializeField]
		private CellRecipeWithFamIconComponents _rewardRecipeTemplate;

		private readonly List<CellRecipeThumbnailWithFamIconComponents> _demandRecipeViews = new List<CellRecipeThumbnailWithFamIconComponents>(MaxDemandCount);
		private readonly List<InfoTradeDemandCountsView> _demandCountsViews = new List<InfoTradeDemandCountsView>(MaxDemandCount);
		/// <summary>
		/// Cache of recipes built from RecipeDatabase, filled on first use by TryGetRecipe's
		/// fallback path.
		/// </summary>
		private IReadOnlyDictionary<string, Items.Craft.Recipe> _recipes;

		private TradeObject _currentTradeObject;
		/// <summary>
		/// A value of 0 (set by Clear) is already past, so the next Update after a trade is set
		/// refreshes right away.
		/// </summary>
		private int _nextRefreshFrame;
		private bool _needsLayoutRebuild;
		private bool _isRebuildingLayout;
		private bool _isInitialized;
		/// <summary>
		/// -1 matches no real width, so the first resize check after a reset always asks for a
		/// rebuild.
		/// </summary>
		private float _lastLayoutWidth = -1f;
		/// <summary>
		/// Marks the layout root's height as driven by this component while the auto-size is
		/// applied.
		/// </summary>
		private DrivenRectTransformTracker _layoutTracker;

		private void Awake()
		{
			// SetTrade calls Initialize before SetActive(true), and that activation can trigger
			// Awake. This guard stops Awake from clearing the contents and hiding the panel again.
			if (_isInitialized)
			{
				return;
			}

			Initialize();
			ClearContents();
			gameObject.SetActive(false);
		}

		private void OnEnable()
		{
			RequestLayoutRebuild();
		}

		private void OnDisable()
		{
			// Releases the driven height and resets the width cache, so re-enabling forces a fresh
			// size. The parent is marked so its layout is recomputed.
			RectTransform layoutRoot = GetLayoutRoot();
			RectTransform parent = layoutRoot ? layoutRoot.parent as RectTransform : null;
			_layoutTracker.Clear();
			_needsLayoutRebuild = false;
			_lastLayoutWidth = -1f;
			if (parent)
			{
				LayoutRebuilder.MarkLayoutForRebuild(parent);
			}
		}

		private void OnRectTransformDimensionsChange()
		{
			// SetSizeWithCurrentAnchors inside RebuildLayout fires this callback, so resizes
			// caused by the rebuild itself are ignored.
			if (_isRebuildingLayout)
			{
				return;
			}

			RectTransform layoutRoot = GetLayoutRoot();
			// Only width changes matter here, because the height is set by RebuildLayout.
			if (!layoutRoot || Mathf.Approximately(_lastLayoutWidth, layoutRoot.rect.width))
			{
				return;
			}

			RequestLayoutRebuild();
		}

		public void SetTrade(TradeObject tradeObject)
		{
			Initialize();

			if (tradeObject == null)
			{
				Clear();
				return;
			}

			gameObject.SetActive(true);

			// For the same instance the existing views are kept and only the satisfied states and
			// counts are rewritten.
			if (ReferenceEquals(_currentTradeObject, tradeObject))
			{
				RefreshDemandProgress(tradeObject);
				_nextRefreshFrame = Time.frameCount + RefreshFrameInterval;
				return;
			}

			ClearContents();
			_currentTradeObject = tradeObject;
			SetDemands(tradeObject);
			SetReward(tradeObject);
			_nextRefreshFrame = Time.frameCount + RefreshFrameInterval;
			// The request flag is set before the immediate rebuild. If RebuildLayout bails out
			// (width 0 or no preferred height), the flag stays set and LateUpdate retries it.
			RequestLayoutRebuild();
			RebuildLayout();
		}

		public void Clear()
		{
			Initialize();
			_currentTradeObject = null;
			_nextRefreshFrame = 0;
			ClearContents();
			gameObject.SetActive(false);
		}

		private void Update()
		{
			if (_currentTradeObject == null)
			{
				return;
			}

			if (Time.frameCount < _nextRefreshFrame)
			{
				return;
			}

			// Example: with frameCount 100 the next refresh happens at frame 103, so progress is
			// read on every third frame.
			_nextRefreshFrame = Time.frameCount + RefreshFrameInterval;
			RefreshDemandProgress(_currentTradeObject);
		}

		private void LateUpdate()
		{
			if (_needsLayoutRebuild)
			{
				RebuildLayout();
			}
		}

		private void ClearContents()
		{
			if (_demandSatisfiedToggle)
			{
				_demandSatisfiedToggle.isOn = false;
			}

			// The templates themselves are in these lists, so they are hidden too, not just the
			// clones.
			foreach (CellRecipeThumbnailWithFamIconComponents view in _demandRecipeViews)
			{
				if (!view)
				{
					continue;
				}

				view.Clear();
				view.gameObject.SetActive(false);
			}

			foreach (InfoTradeDemandCountsView view in _demandCountsViews)
			{
				view?.Clear();
			}

			if (_rewardOnlyTMP)
			{
				_rewardOnlyTMP.gameObject.SetActive(false);
			}
			_rewardCountsView?.Clear();
			_rewardRecipeTemplate?.HideAndReset();
		}

		private void Initialize()
		{
			if (_isInitialized)
			{
				return;
			}

			_isInitialized = true;

			if (_demandRecipeTemplate)
			{
				// The template becomes slot 0, so EnsureTemplateCount only adds clones for the
				// remaining slots.
				_demandRecipeViews.Add(_demandRecipeTemplate);
			}

			if (_demandCountsTemplate)
			{
				_demandCountsViews.Add(_demandCountsTemplate);
			}

			EnsureTemplateCount(_demandRecipeViews, _demandRecipeTemplate);
			EnsureTemplateCount(_demandCountsViews, _demandCountsTemplate);
		}

		private void SetDemands(TradeObject tradeObject)
		{
			IReadOnlyList<TradeDemandDefinition> demands = TradeObjectMaster.GetRepository().GetDemands(tradeObject.ID);
			if (_demandSatisfiedToggle)
			{
				// The toggle is computed over every demand definition, including any beyond the
				// MaxDemandCount that get a view.
				_demandSatisfiedToggle.isOn = AreAllDemandsSatisfied(tradeObject, demands.Count);
			}

			int showingRecipeCount = 0;
			int showingCountsCount = 0;
			for (int i = 0; i < demands.Count && i < MaxDemandCount; i++)
			{
				TradeDemandDefinition demand = demands[i];
				// A runtime demand is used only when demands are activated and one exists at this
				// index; otherwise the view falls back to values from the definition.
				IDemand demandObject = tradeObject.AreDemandsActivated && i < tradeObject.Demands.Count
					? tradeObject.Demands[i]
					: null;
				// A completed trade marks every demand satisfied whatever the runtime state says.
				bool isSatisfied = tradeObject.IsCompleted || demandObject?.IsSatisfied() == true;

				if (demand is TradeRecipeDemandDefinition recipeDemand)
				{
					// Recipe and counts demands fill separate view slots. For definitions [counts,
					// recipe], each uses slot 0 of its own list.
					ShowRecipeDemand(showingRecipeCount++, recipeDemand, isSatisfied);
				}
				else if (demand is TradeCountsDemandDefinition countsDemand)
				{
					ShowCountsDemand(showingCountsCount++, countsDemand, demandObject, isSatisfied);
				}
			}
		}

		private void ShowRecipeDemand(int index, TradeRecipeDemandDefinition definition, bool isSatisfied)
		{
			if (index >= _demandRecipeViews.Count)
			{
				return;
			}

			CellRecipeThumbnailWithFamIconComponents view = _demandRecipeViews[index];
			if (!view)
			{
				return;
			}

			view.gameObject.SetActive(true);
			view.SetRecipe(GetCrafterSprite(definition.CrafterKind), TryGetRecipe(definition.RecipeID));
			view.SetSatisfied(isSatisfied);
		}

		private void ShowCountsDemand(int index, TradeCountsDemandDefinition definition, IDemand demand, bool isSatisfied)
		{
			if (index >= _demandCountsViews.Count)
			{
				return;
			}

			InfoTradeDemandCountsView view = _demandCountsViews[index];
			if (!view)
			{
				return;
			}

			// With no runtime demand the view shows 0 of the definition's Count, plus a
			// description built from the definition.
			int currentCount = demand?.GetCurrentCount() ?? 0;
			int goalCount = demand?.GetGoalCount() ?? definition.Count;
			string description = demand?.GetDescription() ?? FormatDisplayOnlyDemandDescription(definition);
			view.Set(ResolveDemandSprite(definition), currentCount, goalCount, description, isSatisfied);
		}

		private void RefreshDemandProgress(TradeObject tradeObject)
		{
			IReadOnlyList<TradeDemandDefinition> demands = TradeObjectMaster.GetRepository().GetDemands(tradeObject.ID);
			if (_demandSatisfiedToggle)
			{
				_demandSatisfiedToggle.isOn = AreAllDemandsSatisfied(tradeObject, demands.Count);
			}

			// These indices must advance exactly as in SetDemands so each definition updates the
			// view it was assigned. They advance even when the slot is out of range.
			int recipeViewIndex = 0;
			int countsViewIndex = 0;
			for (int i = 0; i < demands.Count && i < MaxDemandCount; i++)
			{
				IDemand demandObject = tradeObject.AreDemandsActivated && i < tradeObject.Demands.Count
					? tradeObject.Demands[i]
					: null;
				bool isSatisfied = tradeObject.IsCompleted || demandObject?.IsSatisfied() == true;

				if (demands[i] is TradeRecipeDemandDefinition)
				{
					if (recipeViewIndex < _demandRecipeViews.Count)
					{
						_demandRecipeViews[recipeViewIndex]?.SetSatisfied(isSatisfied);
					}
					recipeViewIndex++;
				}
				else if (demands[i] is TradeCountsDemandDefinition countsDemand)
				{
					if (countsViewIndex < _demandCountsViews.Count)
					{
						int currentCount = demandObject?.GetCurrentCount() ?? 0;
						int goalCount = demandObject?.GetGoalCount() ?? countsDemand.Count;
						_demandCountsViews[countsViewIndex]?.SetProgress(currentCount, goalCount, isSatisfied);
					}
					countsViewIndex++;
				}
			}
		}

		private void SetReward(TradeObject tradeObject)
		{
			TradeObjectMasterRepository repository = TradeObjectMaster.GetRepository();
			// Trade types other than these four leave the reward area empty.
			switch (tradeObject.Property.TradeType)
			{
				case TradeObjectType.TradePact:
					if (repository.TryGetPactReward(tradeObject.ID, out TradePactRewardDefinition pactReward))
					{
						SetPactReward(pactReward.PactID);
					}
					break;
				case TradeObjectType.TradeRecipe:
					if (repository.TryGetRecipeReward(tradeObject.ID, out TradeRecipeRewardDefinition recipeReward))
					{
						SetRecipeReward(recipeReward.RecipeID);
					}
					break;
				case TradeObjectType.TradeFam:
					if (repository.TryGetFamReward(tradeObject.ID, out TradeValueCountRewardDefinition famReward))
					{
						_rewardCountsView?.Set(new ItemCount(famReward.RewardID, famReward.Count));
					}
					break;
				case TradeObjectType.TradeTag:
					if (repository.TryGetTagReward(tradeObject.ID, out TradeValueCountRewardDefinition tagReward))
					{
						_rewardCountsView?.Set(new TagCount(tagReward.RewardID, tagReward.Count));
					}
					break;
			}
		}

		private void SetPactReward(string pactID)
		{
			if (!_rewardOnlyTMP)
			{
				return;
			}

			// Falls back to the raw pact ID when no property is found.
			string pactName = pactID;
			if (PactMaster.TryGetProperty(pactID, out PactPropertyDefinition property))
			{
				pactName = PactNameFormatter.GetDisplayName(property.PactID, property.NameKey);
			}

			_rewardOnlyTMP.text = $"{LocalizedTextGetter.GetMessageData("Pact")} / {pactName}";
			_rewardOnlyTMP.gameObject.SetActive(true);
		}

		private void SetRecipeReward(string recipeID)
		{
			Items.Craft.Recipe recipe = TryGetRecipe(recipeID);
			if (recipe == null)
			{
				return;
			}

			// With no definition the crafter is Undefined, and GetCrafterSprite returns null for
			// it.
			CrafterKind crafterKind = !string.IsNullOrWhiteSpace(recipeID)
				&& RecipeDatabase.TryGetDefinition(recipeID, out RecipeDefinition definition)
				? definition.Crafter
				: CrafterKind.Undefined;
			_rewardRecipeTemplate?.TryShowRecipe(GetCrafterSprite(crafterKind), recipe, true);
		}

		private Items.Craft.Recipe TryGetRecipe(string recipeID)
		{
			if (string.IsNullOrWhiteSpace(recipeID))
			{
				return null;
			}

			RecipeManagers recipeManagers = RecipeManagers.instance;
			// The runtime recipe from RecipeManagers is preferred when the manager exists and both
			// lookups succeed.
			if (recipeManagers != null
				&& RecipeDatabase.TryGetDefinition(recipeID, out RecipeDefinition definition)
				&& recipeManagers.TryGetRuntimeRecipe(definition.Crafter, recipeID, out Items.Craft.Recipe runtimeRecipe))
			{
				return runtimeRecipe;
			}

			// Editor/test環境など、プレイヤー初期化前のフォールバック。
			_recipes ??= RecipeDatabase.CreateRecipes();
			// Returns null for an ID that is not in the built dictionary.
			return _recipes.GetValueOrDefault(recipeID);
		}

		private static Sprite GetCrafterSprite(CrafterKind crafterKind)
		{
			// Undefined and Num have no fam type, so no icon is shown.
			if (crafterKind == CrafterKind.Undefined || crafterKind == CrafterKind.Num)
			{
				return null;
			}

			return FamTypes.GetFaceIcon(FamTypes.GetFamTypeFromCrafterKind(crafterKind));
		}

		private static Sprite ResolveDemandSprite(TradeCountsDemandDefinition definition)
		{
			if (definition == null)
			{
				return null;
			}

			// The target ID is tried as an item first; the tag sprite is used only when the item
			// lookup gives null.
			return ItemParamGetter.GetSprite(definition.TargetID) ?? TagParamGetter.GetSprite(definition.TargetID);
		}

		/// <summary>
		/// Used only when no runtime demand exists. Each demand type maps to its own formatter and
		/// message key, and unknown types give an empty string.
		/// </summary>
		private static string FormatDisplayOnlyDemandDescription(TradeCountsDemandDefinition definition)
		{
			if (definition == null)
			{
				return string.Empty;
			}

			switch (definition.DemandType)
			{
				case TradeDemandType.ValueCount:
					return DemandDescriptionFormatter.FormatTribute(definition.TargetID, definition.Count, "DemandCountTribute");
				case TradeDemandType.Delivery:
					return DemandDescriptionFormatter.FormatDeliveryCount(definition.TargetID, definition.Count, "DemandDeliveryCount");
				case TradeDemandType.Stock:
					return DemandDescriptionFormatter.FormatStockCheck(definition.TargetID, definition.Count, "DemandStockCheck");
				case TradeDemandType.FamStock:
					return DemandDescriptionFormatter.FormatFamStock(definition.TargetID, definition.Count, "DemandFamStock");
				case TradeDemandType.Craft:
					return DemandDescriptionFormatter.FormatCraftTimes(definition.TargetID, definition.Count, "DemandCraftTimes");
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Returns false for zero demands. Otherwise it returns true only if the trade is
		/// completed, or if every one of the first demandCount runtime demands reports satisfied.
		/// Fewer runtime demands than definitions counts as unsatisfied.
		/// </summary>
		private static bool AreAllDemandsSatisfied(TradeObject tradeObject, int demandCount)
		{
			if (tradeObject == null || demandCount <= 0)
			{
				return false;
			}

			if (tradeObject.IsCompleted)
			{
				return true;
			}

			if (!tradeObject.AreDemandsActivated || tradeObject.Demands.Count < demandCount)
			{
				return false;
			}

			for (int i = 0; i < demandCount; i++)
			{
				if (tradeObject.Demands[i]?.IsSatisfied() != true)
				{
					return false;
				}
			}

			return true;
		}

		private Transform GetTemplateParent()
		{
			return _layoutGroup ? _layoutGroup.transform : transform;
		}

		private void RequestLayoutRebuild()
		{
			// Without a layout group there is nothing to size, so no rebuild is ever flagged.
			if (!_layoutGroup)
			{
				return;
			}

			_needsLayoutRebuild = true;
		}

		/// <summary>
		/// 利用可能な高さを渡さず、いったん LayoutGroup の望ましい高さを求め、
		/// その高さに自分自身を合わせて親レイアウトへ再配置する。
		/// </summary>
		private void RebuildLayout()
		{
			RectTransform layoutRoot = GetLayoutRoot();
			// When inactive, the flag is dropped instead of kept. The next OnEnable asks for the
			// rebuild again.
			if (!layoutRoot || !_layoutGroup.isActiveAndEnabled)
			{
				_layoutTracker.Clear();
				_needsLayoutRebuild = false;
				return;
			}

			if (layoutRoot.rect.width <= 0f)
			{
				// A zero width cannot give a meaningful preferred height, so the flag is kept for
				// a retry.
				return;
			}

			_isRebuildingLayout = true;
			try
			{
				LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);

				float preferredHeight = LayoutUtility.GetPreferredHeight(layoutRoot);
				// Returning here keeps _needsLayoutRebuild set, so the next LateUpdate tries
				// again.
				if (preferredHeight <= 0f)
				{
					return;
				}

				_layoutTracker.Clear();
				// PreferredSize は他コンポーネントの責務にしたまま、高さだけは今回の自動サイズで書き込む。
				_layoutTracker.Add(this, layoutRoot, DrivenTransformProperties.SizeDeltaY);
				layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);

				// 矩形を書き換えた後は、子 UI を再配置する。
				LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRoot);
				RectTransform parent = layoutRoot.parent as RectTransform;
				if (parent)
				{
					LayoutRebuilder.MarkLayoutForRebuild(parent);
				}

				// The width at which the height was computed is stored, so
				// OnRectTransformDimensionsChange only reacts when it changes.
				_lastLayoutWidth = layoutRoot.rect.width;
				_needsLayoutRebuild = false;
			}
			finally
			{
				_isRebuildingLayout = false;
			}
		}

		private RectTransform GetLayoutRoot()
		{
			return _layoutGroup ? _layoutGroup.transform as RectTransform : null;
		}

		/// <summary>
		/// Clones the template until the list holds MaxDemandCount views. Each clone is placed
		/// right after the earlier ones: with the template at sibling 4, clone 1 goes to sibling 5.
		/// A missing template adds nothing.
		/// </summary>
		private void EnsureTemplateCount<T>(List<T> views, T template) where T : MonoBehaviour
		{
			if (!template)
			{
				return;
			}

			while (views.Count < MaxDemandCount)
			{
				T clone = UIInputFactory.Create(GenerationOwner, template, GetTemplateParent(), false);
				clone.name = $"{template.name}_{views.Count}";
				clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + views.Count);
				views.Add(clone);
			}
		}
	}
}
