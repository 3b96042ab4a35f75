/*
 * Shows a telephone object's cash cost and reward counts, and keeps the cost label live through a
 * subscription to the object's cost-change stream. SetTelephone binds a new object; for the object
 * already bound, it only refreshes the cost. Clear, disabling and destroying all dispose of the
 * subscription and drop the reference. Awake calls Clear, so the panel starts out hidden.
 */
using System;
using BaseSystem;
using Items.ValueCountSettings;
using Items.Tag;
using Map.MapObjects.PureClass.UniqueObjects;
using R3;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;
using TMPro;

namespace UI.Information
{
    public sealed class InfoTelephone : MonoBehaviour
    {
        [SerializeField]
        private InfoPrefabController _costInfoPrefab;

        [SerializeField]
        private Image _costIcon;

        [SerializeField]
        private TMP_Text _costCountTMP;

        [SerializeField]
        private InfoTradeRewardCountsView _rewardCountsView;

        /// <summary>
        /// Compared by reference to tell a rebind from a plain refresh.
        /// </summary>
        private TelephoneObject _telephoneObject;
        private IDisposable _costSubscription;

        private void Awake()
        {
            Clear();
        }

        private void OnDisable()
        {
            // Because disabling unbinds, the next SetTelephone after re-enabling does a full bind
            // even for the same object.
            UnbindTelephone();
        }

        private void OnDestroy()
        {
            UnbindTelephone();
        }

        public void SetTelephone(TelephoneObject telephoneObject)
        {
            if (telephoneObject == null)
            {
                Clear();
                return;
            }

            gameObject.SetActive(true);

            // The first activation runs Awake, which hides the panel again; Awake does not run twice.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            if (ReferenceEquals(_telephoneObject, telephoneObject))
            {
                // The subscription is still live, so only the shown value is refreshed.
                SetCurrentCost(telephoneObject.CurrentCostCount);
                return;
            }

            // The old subscription is disposed before another object is bound, so stale updates
            // cannot reach the label.
            UnbindTelephone();
            _telephoneObject = telephoneObject;

            if (_costInfoPrefab)
            {
                // The cost info prefab is set up for "Cash" but left hidden.
                _costInfoPrefab.gameObject.SetActive(false);
                _costInfoPrefab.SetInfo("Cash", InfoDisplayContext.Runtime);
            }

            if (_costIcon)
            {
                _costIcon.sprite = TagParamGetter.GetSprite("Cash");
                _costIcon.preserveAspect = true;
            }

            // Reward counts are shown only when the object reports them; otherwise the view is
            // cleared.
            if (telephoneObject.TryGetRewardValueCount(out var rewardValueCount))
            {
                _rewardCountsView?.Set(rewardValueCount);
            }
            else
            {
                _rewardCountsView?.Clear();
            }

            // Written directly so the label is right without relying on the stream to emit when
            // subscribed.
            SetCurrentCost(telephoneObject.CurrentCostCount);
            _costSubscription = telephoneObject.OnCurrentCostChanged
                .Subscribe(SetCurrentCost);
        }

        public void Clear()
        {
            UnbindTelephone();

            if (_costInfoPrefab)
            {
                _costInfoPrefab.gameObject.SetActive(false);
            }

            if (_costCountTMP)
            {
                _costCountTMP.text = string.Empty;
            }

            _rewardCountsView?.Clear();

            // Deactivating fires OnDisable, which unbinds a second time; this is harmless because
            // the fields are already null.
            gameObject.SetActive(false);
        }

        private void SetCurrentCost(int cost)
        {
            if (_costCountTMP)
            {
                _costCountTMP.text = NumberFormatter.Format(cost);
            }
        }

        private void UnbindTelephone()
        {
            // Null-conditional, so unbinding more than once, as Clear followed by OnDisable does,
            // does nothing extra.
            _costSubscription?.Dispose();
            _costSubscription = null;
            _telephoneObject = null;
        }
    }
}
