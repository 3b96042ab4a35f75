/*
 * Builds the map summary panel for one ParentGrid. It counts the found harvestables by type, shows
 * one pooled cell per type, and shows or hides the quest, trade and telephone sections. Initialize
 * must run first; until it does, RefreshView and the tag refresh do nothing. Map-object changes
 * reach the panel through a scheduler, which merges them into at most one refresh on the next
 * Update, and only for the grid being shown. Layout changes only set a flag, and LateUpdate
 * rebuilds the layout once. The scroll view tells input code whether a mouse-wheel event lands on
 * its own content.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Input;
using Items;
using Map;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using R3;
using TMPro;
using UI.Information;
using UI.Interaction;
using UI.OfficeUI.Cell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Pool;
using UnityEngine.UI;
using Utility.Localization;

namespace Harvestable
{
	/// <summary>
	/// Merges repeated change notifications for the displayed grid into one refresh callback on the
	/// following Update frame.
	/// </summary>
	internal sealed class HarvestableSummaryRefreshScheduler : IDisposable
	{
		private readonly Func<ParentGrid> _getDisplayedParentGrid;
		private readonly Action<ParentGrid> _refresh;
		private readonly CancellationToken _lifetimeToken;
		private ParentGrid _requestedParentGrid;
		private bool _isRefreshPending;
		private bool _isDisposed;

		public HarvestableSummaryRefreshScheduler(
			Func<ParentGrid> getDisplayedParentGrid,
			Action<ParentGrid> refresh,
			CancellationToken lifetimeToken)
		{
			_getDisplayedParentGrid =
				getDisplayedParentGrid ?? throw new ArgumentNullException(nameof(getDisplayedParentGrid));
			_refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
			_lifetimeToken = lifetimeToken;
		}

		/// <summary>
		/// Ignores requests after Dispose, for null, or for a grid other than the one on display.
		/// While a refresh is pending, it only records the latest grid, so several changes in one
		/// frame lead to a single refresh.
		/// </summary>
		public void Request(ParentGrid changedParentGrid)
		{
			if (_isDisposed || changedParentGrid == null)
				return;

			ParentGrid displayedParentGrid = _getDisplayedParentGrid();
			if (displayedParentGrid == null || !ReferenceEquals(displayedParentGrid, changedParentGrid))
				return;

			_requestedParentGrid = changedParentGrid;

			if (_isRefreshPending)
				return;

			// The flag is set before the async run starts, so later requests in the same frame do
			// not start a second run.
			_isRefreshPending = true;
			RefreshOnNextUpdateAsync().Forget();
		}

		public void Dispose()
		{
			_isDisposed = true;
			_requestedParentGrid = null;
		}

		private async UniTaskVoid RefreshOnNextUpdateAsync()
		{
			// If the lifetime token is cancelled during the wait, the awaited call ends the method
			// here and none of the steps below run.
			await UniTask.Yield(PlayerLoopTiming.Update, _lifetimeToken);

			// The flag is cleared before the early exits below, so a later Request can schedule a
			// new run even if this one does nothing.
			_isRefreshPending = false;
			if (_isDisposed)
				return;

			ParentGrid requestedParentGrid = _requestedParentGrid;
			_requestedParentGrid = null;
			if (requestedParentGrid == null)
				return;

			// The displayed grid is checked again because the panel may have switched to another
			// grid while this run was waiting.
			ParentGrid displayedParentGrid = _getDisplayedParentGrid();
			if (displayedParentGrid == null || !ReferenceEquals(displayedParentGrid, requestedParentGrid))
				return;

			_refresh(requestedParentGrid);
		}
	}

	/// <summary>
	/// マップ概要ページ内でのスクロールは子UIへ十分な処理を渡してから行う。
	/// </summary>
	public sealed class HarvestableSummaryScrollView : UIOperationScrollRect
	{
		private readonly List<RaycastResult> _raycastResults = new();

		[SerializeField] private EventSystem _eventSystem;

		/// <summary>
		/// Points to the most recently enabled view, because ConsumesWheelInput is static and reads
		/// the view from here.
		/// </summary>
		private static HarvestableSummaryScrollView _activeView;

		protected override void OnEnable()
		{
			base.OnEnable();
			_activeView = this;
		}

		protected override void OnDisable()
		{
			// The field is cleared only when it still points to this instance, so disabling an
			// older view does not remove a newer one.
			if (_activeView == this)
				_activeView = null;

			base.OnDisable();
		}

		/// <summary>
		/// マウスホイール入力を受け取る子UIがある場合はtrue。内側から外側へ見て最初に判定とスクリプトを
		/// 持つ対象を使い、gameObjectやscriptがない親へ暗黙的に委ねることはしない。
		/// </summary>
		public static bool ConsumesWheelInput(InputAction.CallbackContext context)
		{
			// Returns false unless there is an active view with a viewport, content and event
			// system, and the control belongs to a mouse.
			HarvestableSummaryScrollView view = _activeView;
			if (!view || !view.IsActive() || !view.viewport || !view.content || !view._eventSystem ||
			    context.control?.device is not Mouse mouse)
				return false;

			InputControl control = context.control;
			// Accepts the scroll control itself, its child or its grandchild, so events from the
			// scroll axes also count.
			if (!ReferenceEquals(control, mouse.scroll) && !ReferenceEquals(control.parent, mouse.scroll) &&
			    !ReferenceEquals(control.parent?.parent, mouse.scroll))
				return false;

			PointerEventData pointerEventData = new(view._eventSystem)
			{
				position = mouse.position.ReadValue()
			};
			// The shared list is cleared and reused, so each wheel event does not need a new
			// allocation.
			view._raycastResults.Clear();
			view._eventSystem.RaycastAll(pointerEventData, view._raycastResults);

			// Only the first hit with an active module and a live gameObject decides the result.
			// It is true when that hit is this view's transform or any transform below it.
			foreach (RaycastResult result in view._raycastResults)
			{
				if (!result.module || !result.module.isActiveAndEnabled || !result.gameObject)
					continue;

				return result.gameObject.transform.IsChildOf(view.transform);
			}

			return false;
		}
	}

	public class MapObjectSummaryCreator : MonoBehaviour
	{
		[SerializeField] private UIInputView _generationView;
		[SerializeField] private HarvestableSummaryCell _summaryCellPrefab;
		[SerializeField] private VerticalLayoutGroup _summaryCellLayout;
		[SerializeField] private RectTransform _summaryLayoutRoot;
		[SerializeField] private UI.UpperLeftTabController _tabController;

		//Quest
		[SerializeField] private QuestInfo _questInfo;
		[SerializeField] private GameObject _questInfoParent;

		//Trade
		[SerializeField] private GameObject _tradeHeader;
		[SerializeField] private TMP_Text _tmpTrade;
		[SerializeField] private InfoTrade _infoTrade;

		//Telephone
		[SerializeField] private GameObject _telephoneHeader;
		[SerializeField] private TMP_Text _tmpTelephone;
		[SerializeField] private InfoTelephone _infoTelephone;

		//作成したもの
		private Dictionary<HarvestableType, HarvestableSummaryCell> _summaryCells;

		//同じcellを保持して再利用
		private ObjectPool<HarvestableSummaryCell> _pool;

		private MapObjectDictionary _dict;
		private ParentGrid _currentParentGrid;
		private IDisposable _tradeObjectRemovedSubscription;
		private IDisposable _mapObjectChangedSubscription;
		private IDisposable _runtimeTagParamsChangedSubscription;
		private HarvestableSummaryRefreshScheduler _harvestableSummaryRefreshScheduler;
		private bool _isInitialized;
		private bool _needsLayoutRebuild;
		/// <summary>
		/// Used only as the starting capacity of _counts; the dictionary can still grow past it.
		/// </summary>
		private const int HarvestableCreateLimit = 8;

		/// <summary>
		/// 動的生成セルは、全般セルの入力を生んだ同じ所属の親のみが実行する。
		/// </summary>
		private UIInputOwner GenerationOwner => _generationView.GenerationOwner;

		//初期化
		public void Initialize(MapObjectDictionary dict)
		{
			// Earlier subscriptions and the earlier scheduler are disposed, so calling Initialize
			// again does not leave duplicate handlers.
			_tradeObjectRemovedSubscription?.Dispose();
			_mapObjectChangedSubscription?.Dispose();
			_runtimeTagParamsChangedSubscription?.Dispose();
			_harvestableSummaryRefreshScheduler?.Dispose();
			// The prefab is hidden because the pool creates its cells by copying it.
			_summaryCellPrefab.gameObject.SetActive(false);
			_dict = dict;
			_currentParentGrid = null;
			_tradeObjectRemovedSubscription =
				_dict.OnTradeObjectRemoved.Subscribe(OnTradeObjectRemoved);
			// The lambda reads _currentParentGrid each time it is called, so the scheduler always
			// compares against the grid that RefreshView set last.
			_harvestableSummaryRefreshScheduler = new HarvestableSummaryRefreshScheduler(
				() => _currentParentGrid,
				RefreshView,
				this.GetCancellationTokenOnDestroy());
			_mapObjectChangedSubscription =
				_dict.OnMapObjectChanged.Subscribe(OnMapObjectChanged);
			_runtimeTagParamsChangedSubscription =
				ItemDB.OnRuntimeTagParamsChanged.Subscribe(_ => RefreshRuntimeTagParams());
			// Cells shown so far are released to the old pool before that pool is cleared.
			// Clearing destroys the inactive cells through the pool's destroy callback.
			ClearCells();
			_pool?.Clear();
			_summaryCells = new Dictionary<HarvestableType, HarvestableSummaryCell>();

			_questInfoParent.SetActive(false);
			_questInfo.SetQuest(null);

			if (_tradeHeader)
				_tradeHeader.SetActive(false);

			_infoTrade?.Clear();

			if (_telephoneHeader)
				_telephoneHeader.SetActive(false);

			_infoTelephone?.Clear();

			// Cells are created under the prefab's parent and owned by GenerationOwner. Collection
			// checks are off. Capacity starts at 10, and released cells beyond 10000 are
			// destroyed.
			_pool = new ObjectPool<HarvestableSummaryCell>(
				//INT new　した時
				() =>
				{
					HarvestableSummaryCell cell = UIInputFactory.Create(
						GenerationOwner,
						_summaryCellPrefab,
						_summaryCellPrefab.transform.parent,
						false);
					cell.gameObject.SetActive(true);
					return cell;
				},
				//out 取得したとき
				cell => { cell.gameObject.SetActive(true); },

				//in 返却したとき
				cell => { cell.gameObject.SetActive(false); },

				//on destory
				cell => { Destroy(cell.gameObject); },
				
				false,
				
				//初期容量
				10,
				
				10000
			);
			
			// This flag is set last, so nothing refreshes against half-finished state.
			_isInitialized = true;
			RefreshSummaryLayout();
		}

		//その地域のHarvestableをすべて取得して表示
		public void RefreshView(ParentGrid parentGrid)
		{
			if (!_isInitialized)
				return;

			// The comparison happens before _currentParentGrid is overwritten. The first call,
			// made when the field is still null, counts as a change.
			bool hasParentGridChanged = !ReferenceEquals(_currentParentGrid, parentGrid);
			_currentParentGrid = parentGrid;
			ClearCells();
			
			var mapObjectListen = _dict.GetHarvestableObjectsOnParentGrid(parentGrid);
			// A null or empty list leaves the panel with no cells, but the sections below are
			// still updated.
			if (mapObjectListen is { Count: > 0 })
			{
				_counts.Clear();
				//サマリーのHarvestableを作る
				for (int i = 0; i < mapObjectListen.Count; i++)
				{
					var mapObject = mapObjectListen[i];
					if(mapObject.IsFound())
					{
						HarvestableType type = mapObject.GetHarvestableType();
						_counts[type] = _counts.TryGetValue(type, out var count) ? count + 1 : 1;
					}
				}

				foreach (var (type, count) in _counts)
				{
					HarvestableSummaryCell cell = _pool.Get();
					cell.SetHarvestable(type, count);
					_summaryCells[type] = cell;
				}
			}

			RefreshSummaryLayout();
			SetQuestInfo(parentGrid);
			SetTradeInfo(parentGrid);
			SetTelephoneInfo(parentGrid);

			//別の地域へ切り替えたとき
			if(hasParentGridChanged)
				_tabController.ResetScrollPosition(GameActions.ToggleMapTabAction);
		}

		/// <summary>
		/// 概要セルの追加。削除。表示範囲の変更を再構築待ちにする。
		/// </summary>
		private void RefreshSummaryLayout()
		{
			_needsLayoutRebuild = true;
		}

		/// <summary>
		/// 実寸へ確定したレイアウトをそのまま使用し、初期スクロールバーを経由しない。
		/// </summary>
		private void LateUpdate()
		{
			if (!_needsLayoutRebuild || !_summaryCellLayout.isActiveAndEnabled)
				return;

			var layoutTransform = (RectTransform)_summaryCellLayout.transform;
			// The first rebuild measures the preferred height. The second rebuild measures again
			// with that height applied, so content whose height depends on its width is measured
			// correctly.
			LayoutRebuilder.ForceRebuildLayoutImmediate(layoutTransform);
			layoutTransform.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Vertical,
				LayoutUtility.GetPreferredHeight(layoutTransform));

			// 幅に応じた高さで再測定して概要含有箇所の表示域を調整する。
			LayoutRebuilder.ForceRebuildLayoutImmediate(layoutTransform);
			// Converts the layout's lower edge (rect.yMin) into the root's local space. The root
			// then reaches from its own yMax down to that edge. Example: yMax 200 and an edge at
			// -300 give a height of 500; the height is never below 0.
			float layoutTop =
				_summaryLayoutRoot.InverseTransformPoint(layoutTransform.TransformPoint(
					new Vector3(0f, layoutTransform.rect.yMin, 0f))).y;
			_summaryLayoutRoot.SetSizeWithCurrentAnchors(
				RectTransform.Axis.Vertical,
				Mathf.Max(0f, _summaryLayoutRoot.rect.yMax - layoutTop));
			if (_summaryLayoutRoot.parent is RectTransform summaryRootParent)
				LayoutRebuilder.MarkLayoutForRebuild(summaryRootParent);

			_needsLayoutRebuild = false;
		}

		/// <summary>
		/// The null-safe chain skips objects without an address grid. Only the trade section is
		/// redrawn, and only when the removed object was on the displayed grid.
		/// </summary>
		private void OnTradeObjectRemoved(TradeObject tradeObject)
		{
			ParentGrid parentGrid = tradeObject?.GetAddressGrid()?.ParentGrid;
			if (parentGrid == null || !ReferenceEquals(parentGrid, _currentParentGrid))
				return;

			// 交易対象物削除時、詳細がないので、現在表示しているものが削除されたときのみ。
			SetTradeInfo(_currentParentGrid);
		}

		private void OnMapObjectChanged(MapObjectDictionaryChange change)
		{
			// Changes to other kinds of map objects do not trigger a refresh.
			if (change.MapObject is not HarvestableObject)
				return;

			_harvestableSummaryRefreshScheduler?.Request(change.ParentGrid);
		}

		/// <summary>
		/// Updates the existing cells in place without counting again, and skips cells that Unity
		/// has destroyed.
		/// </summary>
		private void RefreshRuntimeTagParams()
		{
			if (!_isInitialized || _summaryCells == null)
				return;

			foreach (HarvestableSummaryCell cell in _summaryCells.Values)
			{
				if (cell)
					cell.RefreshRuntimeTagParams();
			}
		}

		/// <summary>
		/// Shows the quest section with the portal's quest when the grid has a portal; otherwise it
		/// hides the section and clears the quest.
		/// </summary>
		private void SetQuestInfo(ParentGrid parentGrid)
		{
			QuestPortalObject portal = _dict.GetQuestPortal(parentGrid);
			if (portal != null)
			{
				_questInfoParent.SetActive(true);
				_questInfo.SetQuest(portal.Quest);
			}
			else
			{
				_questInfoParent.SetActive(false);
				_questInfo.SetQuest(null);
			}
		}

		/// <summary>
		/// Each optional reference is checked before it is used. When the grid has no trade object,
		/// the header is hidden and the info is cleared.
		/// </summary>
		private void SetTradeInfo(ParentGrid parentGrid)
		{
			TradeObject tradeObject = _dict.GetTradeObject(parentGrid);

			if (tradeObject == null)
			{
				if (_tradeHeader)
					_tradeHeader.SetActive(false);

				_infoTrade?.Clear();
				return;
			}

			if (_tradeHeader)
				_tradeHeader.SetActive(true);

			if (_tmpTrade)
				_tmpTrade.text = LocalizedTextGetter.GetMapObjectData(tradeObject.GetNameKey());
			
			_infoTrade?.SetTrade(tradeObject);
		}

		/// <summary>
		/// Works the same way as SetTradeInfo, but for the grid's telephone object.
		/// </summary>
		private void SetTelephoneInfo(ParentGrid parentGrid)
		{
			TelephoneObject telephoneObject = _dict.GetTelephoneObject(parentGrid);

			if (telephoneObject == null)
			{
				if (_telephoneHeader)
					_telephoneHeader.SetActive(false);

				_infoTelephone?.Clear();
				return;
			}

			if (_telephoneHeader)
				_telephoneHeader.SetActive(true);

			if (_tmpTelephone)
				_tmpTelephone.text =LocalizedTextGetter.GetMapObjectData(telephoneObject.GetNameKey());
			
			_infoTelephone?.SetTelephone(telephoneObject);
		}

		/// <summary>
		/// Destroyed cells are skipped instead of being released to the pool. The dictionary is
		/// emptied in every case once there were cells.
		/// </summary>
		private void ClearCells()
		{
			if (_summaryCells == null || _summaryCells.Count == 0)
				return;

			foreach (HarvestableSummaryCell cell in _summaryCells.Values)
			{
				if (cell)
					_pool.Release(cell);
			}

			_summaryCells.Clear();
		}

		/// <summary>
		/// Subscriptions and the scheduler are disposed and set to null, so a pending scheduled
		/// refresh returns without calling RefreshView.
		/// </summary>
		private void OnDestroy()
		{
			_tradeObjectRemovedSubscription?.Dispose();
			_tradeObjectRemovedSubscription = null;
			_mapObjectChangedSubscription?.Dispose();
			_mapObjectChangedSubscription = null;
			_runtimeTagParamsChangedSubscription?.Dispose();
			_runtimeTagParamsChangedSubscription = null;
			_harvestableSummaryRefreshScheduler?.Dispose();
			_harvestableSummaryRefreshScheduler = null;
		}

		/// <summary>
		/// A scratch dictionary reused by every RefreshView call, which clears it before counting.
		/// </summary>
		private readonly Dictionary<HarvestableType, int> _counts = new Dictionary<HarvestableType, int>(HarvestableCreateLimit);
	}
}
