/*
 * Shows a hover panel listing the first two unacquired rewards of the hovered marker's snapshot.
 * The panel then aligns to that marker's target. Perk and episode cells are pooled per kind: each
 * template is cell zero and further cells are cloned under the layout group on demand. Only one
 * marker owns the panel at a time. Every Show and HideAll bumps a request version, so perk sprite
 * loads started for an older request do nothing when they finish. Encyclopedia discovery is
 * recorded for perks shown in visible cells.
 */
using System.Collections.Generic;
using Adventure.EpisodeManagement;
using Cysharp.Threading.Tasks;
using UI.Interaction;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;
using Utility.SaveData;

namespace UI.OfficeUI
{
    [DisallowMultipleComponent]
    public sealed class SpecialMissionRewardHoverPresenter : MonoBehaviour
    {
        /// <summary>
        /// Shared across instances; used only to build the condition text shown on locked episode
        /// cells.
        /// </summary>
        static readonly AdvUnlockEvaluator ADV_UNLOCK_EVALUATOR = new();

        [SerializeField] UIInputView _generationView;
        [SerializeField] LayoutGroup _layoutGroup;
        [SerializeField] RectTransform _screenBounds;
        [SerializeField] PerkCellComponents _perkCellTemplate;
        [SerializeField] AdvEpisodeCell _advEpisodeCellTemplate;

        /// <summary>
        /// Pools indexed per reward kind; cells are reused between shows and never destroyed here.
        /// </summary>
        readonly List<PerkCellComponents> _perkCells = new();
        readonly List<AdvEpisodeCell> _advEpisodeCells = new();
        /// <summary>
        /// Reused buffers for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right in that order.
        /// </summary>
        readonly Vector3[] _targetCorners = new Vector3[4];
        readonly Vector3[] _hoverCorners = new Vector3[4];
        readonly Vector3[] _screenCorners = new Vector3[4];
        SpecialMissionRewardMarkerView _owner;
        /// <summary>
        /// Incremented on every Show and HideAll; async work compares its captured copy to detect
        /// that a newer request replaced it.
        /// </summary>
        int _requestVersion;

        void Awake()
        {
            RegisterTemplates();
            HideAll();
        }

        /// <summary>
        /// RegisterTemplates skips templates already pooled, so running it from both Awake and here
        /// does not add a template twice.
        /// </summary>
        public void Initialize()
        {
            gameObject.SetActive(true);
            RegisterTemplates();
            HideAll();
        }

        public void Show(
            SpecialMissionRewardMarkerView owner,
            SpecialMissionRewardSnapshot snapshot,
            RectTransform alignmentTarget)
        {
            // A different marker taking over gets its own description text closed.
            if (_owner != null && _owner != owner)
            {
                _owner.HideDescriptionFromPresenter();
            }

            _owner = owner;
            _requestVersion++;
            int requestVersion = _requestVersion;
            // Every pooled cell is cleared first, so cells left over from a previous, longer list
            // do not keep old content.
            HideCells();
            // With nothing to show the cells stay cleared and no alignment happens, but this
            // marker remains the owner.
            if (snapshot == null || snapshot.HasUnacquiredRewards == false)
            {
                return;
            }

            // Perk and episode indices advance separately. Example: rewards [Perk, Meeting] use
            // perk cell 0 and episode cell 0. Rewards [Perk, Perk] use perk cells 0 and 1, cloning
            // cell 1 if only the template exists. displayIndex keeps snapshot order among
            // siblings.
            int displayCount = Mathf.Min(2, snapshot.UnacquiredRewards.Count);
            // The batch is disposed when Show returns, wrapping the discovery calls made while
            // filling the cells.
            using var discoveryBatch = EncyclopediaDiscoveryService.BeginBatch();
            int perkIndex = 0;
            int episodeIndex = 0;
            for (int displayIndex = 0; displayIndex < displayCount; displayIndex++)
            {
                var reward = snapshot.UnacquiredRewards[displayIndex];
                switch (reward.Kind)
                {
                    case SpecialMissionRewardKind.Perk:
                        var perkCell = GetPerkCell(perkIndex++);
                        ShowPerk(perkCell, reward.Perk, displayIndex, requestVersion);
                        break;
                    case SpecialMissionRewardKind.Meeting:
                        var episodeCell = GetAdvEpisodeCell(episodeIndex++);
                        ShowMeeting(episodeCell, reward.Episode, displayIndex);
                        break;
                }
            }
            AlignToTarget(alignmentTarget);
        }

        /// <summary>
        /// A marker that no longer owns the panel cannot hide it for the new owner.
        /// </summary>
        public void Hide(SpecialMissionRewardMarkerView owner)
        {
            if (_owner != owner)
            {
                return;
            }
            HideAll();
        }

        public void HideAll()
        {
            // Owner is cleared and the version bumped before notifying, so pending sprite loads
            // see the panel as released.
            var owner = _owner;
            _owner = null;
            _requestVersion++;
            HideCells();
            owner?.HideDescriptionFromPresenter();
        }

        void RegisterTemplates()
        {
            if (_perkCellTemplate && !_perkCells.Contains(_perkCellTemplate))
            {
                _perkCells.Add(_perkCellTemplate);
            }
            if (_advEpisodeCellTemplate && !_advEpisodeCells.Contains(_advEpisodeCellTemplate))
            {
                _advEpisodeCells.Add(_advEpisodeCellTemplate);
            }
        }

        void HideCells()
        {
            // Destroyed cells are skipped through Unity's overloaded bool check; templates are
            // reset like any other pooled cell.
            foreach (var cell in _perkCells)
            {
                if (cell)
                {
                    cell.SetPerk(null);
                }
            }
            foreach (var cell in _advEpisodeCells)
            {
                if (cell)
                {
                    cell.SetLockedReward(default);
                }
            }
        }

        PerkCellComponents GetPerkCell(int index)
        {
            // Grows the pool up to the requested index; returns null when the template or layout
            // group is missing, which ShowPerk treats as nothing to show.
            while (_perkCells.Count <= index)
            {
                if (!_perkCellTemplate || !_layoutGroup)
                {
                    return null;
                }
                _perkCells.Add(UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _perkCellTemplate,
                    _layoutGroup.transform,
                    worldPositionStays: false));
            }
            return _perkCells[index];
        }

        AdvEpisodeCell GetAdvEpisodeCell(int index)
        {
            while (_advEpisodeCells.Count <= index)
            {
                if (!_advEpisodeCellTemplate || !_layoutGroup)
                {
                    return null;
                }
                _advEpisodeCells.Add(UIInputFactory.Create(
                    _generationView.GenerationOwner,
                    _advEpisodeCellTemplate,
                    _layoutGroup.transform,
                    worldPositionStays: false));
            }
            return _advEpisodeCells[index];
        }

        void ShowPerk(PerkCellComponents cell, Unlocks.Perks.PerkProperty perk, int displayIndex, int requestVersion)
        {
            if (!cell || perk == null)
            {
                return;
            }
            cell.transform.SetSiblingIndex(displayIndex);
            cell.SetPerk(perk);
            // Discovery is recorded only for the current request, while an owner exists and the
            // cell is actually active in the hierarchy.
            if (requestVersion == _requestVersion && _owner && cell.gameObject.activeInHierarchy)
            {
                EncyclopediaDiscoveryService.Perk(perk, cell.DiscoveryCandidateBiome);
            }
            // Runs unawaited; its own version and cell checks decide whether the result still
            // applies.
            LoadPerkSpriteAsync(cell, perk, requestVersion).Forget();
        }

        void ShowMeeting(AdvEpisodeCell cell, EpisodeDefinition episode, int displayIndex)
        {
            if (!cell || episode == null)
            {
                return;
            }
            cell.transform.SetSiblingIndex(displayIndex);
            // Meetings are always shown as locked and unread, with the title revealed and the
            // evaluator's condition text.
            var state = new AdvEpisodeRuntimeState(
                episode,
                isUnlocked: false,
                isRead: false,
                ADV_UNLOCK_EVALUATOR.GetConditionText(episode, false),
                showInHistory: true,
                revealLockedTitle: true);
            cell.SetLockedReward(state);
        }

        void AlignToTarget(RectTransform alignmentTarget)
        {
            if (!_layoutGroup || !alignmentTarget)
            {
                return;
            }

            var hoverRect = _layoutGroup.transform as RectTransform;
            if (hoverRect == null)
            {
                return;
            }

            // Forces canvas and layout updates so the world corners measured below include the
            // cells just filled.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(hoverRect);
            FitHeightToVisibleContent(hoverRect);

            // 上端をマーカー上端へ揃えた上で、画面下端に収まるよう上方向にだけ補正する。
            alignmentTarget.GetWorldCorners(_targetCorners);
            hoverRect.GetWorldCorners(_hoverCorners);
            // Example: target top at y 500 and panel top at y 420 give a delta of 80, moving the
            // panel up 80.
            float bottomDelta = _targetCorners[1].y - _hoverCorners[1].y;
            hoverRect.position += new Vector3(0f, bottomDelta, 0f);

            if (!_screenBounds)
            {
                return;
            }

            hoverRect.GetWorldCorners(_hoverCorners);
            _screenBounds.GetWorldCorners(_screenCorners);
            // Index 0 is the bottom-left corner. If the panel bottom sits at y -60 and the bounds
            // bottom at 0, the panel moves up 60. The top edge is not checked, so it may rise past
            // the marker.
            if (_hoverCorners[0].y >= _screenCorners[0].y)
            {
                return;
            }
            float topDelta = _screenCorners[0].y - _hoverCorners[0].y;
            hoverRect.position += new Vector3(0f, topDelta, 0f);
        }

        static void FitHeightToVisibleContent(RectTransform hoverRect)
        {
            float preferredHeight = LayoutUtility.GetPreferredHeight(hoverRect);
            // A negative preferred height or one already matching the current height leaves the
            // rect unchanged.
            if (preferredHeight < 0f ||
                Mathf.Approximately(hoverRect.rect.height, preferredHeight))
            {
                return;
            }
            hoverRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
            LayoutRebuilder.ForceRebuildLayoutImmediate(hoverRect);
        }

        async UniTask LoadPerkSpriteAsync(
            PerkCellComponents cell,
            Unlocks.Perks.PerkProperty perk,
            int requestVersion)
        {
            // Loading is tied to this component's lifetime; cancellation on destroy ends the
            // method quietly.
            try
            {
                await perk.LoadSpriteAsync(this.GetCancellationTokenOnDestroy());
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            // The loaded sprite is applied only if no newer request replaced this one, an owner
            // still exists, and the cell survives still showing the same perk.
            if (requestVersion != _requestVersion || !_owner || !cell || cell.Perk != perk)
            {
                return;
            }
            cell.SetPerk(perk);
            if (requestVersion == _requestVersion && _owner && cell.gameObject.activeInHierarchy)
            {
                EncyclopediaDiscoveryService.Perk(perk, cell.DiscoveryCandidateBiome);
            }
        }
    }
}
