/*
 * Shows up to four item rates taken from an IItemPerSecProvider, an ellipsis when the provider
 * reports more, and the provider's max speed text. SetProvider disposes the previous provider if
 * it is IDisposable, installs the new one and refreshes at once. After that, Tick (called from
 * outside) refreshes at most once every three frames. Clear switches back to the empty provider
 * and hides the view, which makes Tick do nothing. The template object serves as the first cell,
 * and further cells are cloned under the layout group on demand. Initialization is lazy and
 * idempotent, so Awake, SetProvider or Clear may run first.
 */
using System.Collections.Generic;
using UI.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Information.ItemPerSec
{
    public sealed class InfoItemPerSecView : MonoBehaviour
    {
        /// <summary>
        /// Cells beyond this count are never created, and a provider total above it turns on the
        /// ellipsis.
        /// </summary>
        private const int VisibleItemLimit = 4;
        private const int RefreshFrameInterval = 3;
        
        [SerializeField] private LayoutGroup _layoutGroup;
        [UIInputDisplayTemplate]
        [SerializeField] private InfoItemPerSecCellView _template;
        [SerializeField] private TextMeshProUGUI _ellipsisTMP;
        [SerializeField] private TextMeshProUGUI _maxSpeedTMP;
        private readonly List<InfoItemPerSecCellView> _cells = new(VisibleItemLimit);
        /// <summary>
        /// The buffer is one slot larger than the visible limit, but only the first visibleCount
        /// entries are drawn.
        /// </summary>
        private readonly ItemPerSecInfo[] _buffer = new ItemPerSecInfo[VisibleItemLimit + 1];
        /// <summary>
        /// Never null: SetProvider maps null to the empty instance, and Tick compares against that
        /// instance to skip work.
        /// </summary>
        private IItemPerSecProvider _provider = EmptyItemPerSecProvider.Instance;
        /// <summary>
        /// Zero lets the first Tick after construction refresh immediately.
        /// </summary>
        private int _nextRefreshFrame;
        private bool _isInitialized;
        
        private void Awake()
        {
            // SetProvider or Clear may already have initialized before the first activation runs
            // Awake; returning here keeps Awake from hiding a view that was just filled.
            if (_isInitialized) return;
            Initialize();
            Clear();
        }
        
        private void Initialize()
        {
            if (_isInitialized) return;
            
            _isInitialized = true;

            if (_template)
            {
                // The template becomes cell 0, so it shows the first item instead of staying a
                // hidden prototype.
                _cells.Add(_template);
                _template.gameObject.SetActive(false);
            }
            if (_ellipsisTMP) _ellipsisTMP.gameObject.SetActive(false);
        }
        
        public void SetProvider(IItemPerSecProvider provider)
        {
            Initialize();

            // The old provider is released before it is replaced; for the quest portal provider
            // this ends its deposit subscription.
            if (_provider is System.IDisposable disposable)
            {
                disposable.Dispose();
            }
            
            _provider = provider ?? EmptyItemPerSecProvider.Instance;
            
            // Resetting the throttle and refreshing now means a new provider shows data without
            // waiting for the next Tick window.
            _nextRefreshFrame = 0;
            Refresh(true);
        }
        
        public void Clear()
        {
            Initialize();
            
            _provider = EmptyItemPerSecProvider.Instance;
            
            if (_ellipsisTMP) _ellipsisTMP.gameObject.SetActive(false);
            if (_maxSpeedTMP) _maxSpeedTMP.text = string.Empty;

            for (int i = 0; i < _cells.Count; i++)
            {
                if (_cells[i]) _cells[i].gameObject.SetActive(false);
            }

            // The whole view is hidden here; Refresh turns it back on when there is something to
            // show.
            gameObject.SetActive(false);
        }
        
        public void Tick()
        {
            if (ReferenceEquals(_provider, EmptyItemPerSecProvider.Instance)) return;
            if (Time.frameCount < _nextRefreshFrame) return;
            
            Refresh(false);
        }
        
        private void Refresh(bool force)
        {
            // The next allowed frame is scheduled first; a refresh at frame 100 lets Tick refresh
            // again at frame 103.
            _nextRefreshFrame = Time.frameCount + RefreshFrameInterval;
            
            if (_provider == null) return;
            
            // totalCount may be larger than the buffer, since providers keep counting items they
            // could not store.
            var totalCount = _provider.WriteItems(_buffer);
            // For example, 6 items give visibleCount 4, and the ellipsis is shown below because 6
            // > 4.
            var visibleCount = Mathf.Min(totalCount, VisibleItemLimit);
            
            // A provider with no items but a positive max speed keeps the view visible with only
            // the max speed text.
            gameObject.SetActive(totalCount > 0 || _provider.MaxSpeedPerSec > 0f);
            
            EnsureCells(visibleCount);
            
            for (int i = 0; i < _cells.Count; i++)
            {
                bool isActive = i < visibleCount;
                var cell = _cells[i];
                
                // Destroyed cells fail Unity's null check and are skipped.
                if (!cell) continue;
                
                cell.gameObject.SetActive(isActive);
                
                if (isActive)
                {
                    cell.Set(_buffer[i]);
                }
            }

            if (_ellipsisTMP) _ellipsisTMP.gameObject.SetActive(totalCount > VisibleItemLimit);
            if (_maxSpeedTMP)
            {
                _maxSpeedTMP.text = _provider.MaxSpeedPerSec > 0
                    ? NumberFormatter.FormatPerSec(_provider.MaxSpeedPerSec)
                    : string.Empty;
            }
        }
        
        private void EnsureCells(int count)
        {
            // Without a template or layout group no cells are added, so at most the existing cells
            // are drawn.
            if (!_template || !_layoutGroup) return;
            
            while (_cells.Count < count && _cells.Count < VisibleItemLimit)
            {
                _cells.Add(_template.CreateDisplay<InfoItemPerSecCellView>(_layoutGroup.transform));
            }
        }
    }
}
