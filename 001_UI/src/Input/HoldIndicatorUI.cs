/*
 * Shows a hold-to-confirm prompt. Report takes progress from 0 to 1, fades the group in, fills the
 * image, hides the manual text and marks confirmation at 1. ResetUICondition hides everything,
 * while ShowManualText shows only the text; both, like PlayConfirmStamp, first return the stamp to
 * its captured scales and hide it. Text is set directly or through an action-tag binding, and
 * SetText clears any such binding before writing plain text.
 */
using System;
using Animator;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Input
{
    [RequireComponent(typeof(CanvasGroup))]
    public class HoldIndicatorUI : MonoBehaviour, IProgress<float>
    {
        [SerializeField]
        private Image _fillImage;

        [SerializeField]
        private CanvasGroup _canvasGroup;

        [SerializeField]
        private TextMeshProUGUI _manualTMP;

        [SerializeField]
        private Image _stampImage;

        [SerializeField]
        private Transform _stampTarget;

        /// <summary>
        /// Exposed through ConfirmHoldSeconds; this class itself does not read it.
        /// </summary>
        [SerializeField]
        private float _confirmHoldSeconds = 1.2f;

        /// <summary>
        /// Set when progress reaches 1 or a stamp plays; cleared by ResetUICondition and
        /// ShowManualText but not by Report.
        /// </summary>
        private bool _confirmed;
        private Utility.StringFormatter.ActionTagTextBinding _actionTextBinding;
        private bool _stampInitialized;
        private Vector3 _defaultStampScale;
        private Vector3 _defaultStampTargetScale;

        public float ConfirmHoldSeconds => _confirmHoldSeconds;

        public bool isConfirmed => _confirmed;

        private void Awake()
        {
            InitializeStamp();
            ResetUICondition();
        }

        public void ResetUICondition()
        {
            if (_canvasGroup) _canvasGroup.alpha = 0f;
            if (_fillImage) _fillImage.fillAmount = 0f;
            if (_manualTMP) _manualTMP.alpha = 1f;

            ResetStamp();
            _confirmed = false;
        }

        public void ShowManualText()
        {
            if (_canvasGroup) _canvasGroup.alpha = 1f;
            if (_fillImage) _fillImage.fillAmount = 0f;
            if (_manualTMP) _manualTMP.alpha = 1f;

            ResetStamp();
            _confirmed = false;
        }

        /// <summary>
        /// Zero or less hides the group and fill and shows the manual text; a positive value shows
        /// the fill and hides the text. Example: 0.5 shows a half fill; 1 or more also sets
        /// _confirmed.
        /// </summary>
        public void Report(float progress)
        {
            if (progress <= 0f)
            {
                if (_canvasGroup) _canvasGroup.alpha = 0f;
                if (_fillImage) _fillImage.fillAmount = 0f;
                if (_manualTMP) _manualTMP.alpha = 1f;
                return;
            }

            if (_manualTMP) _manualTMP.alpha = 0f;
            if (_canvasGroup) _canvasGroup.alpha = 1f;
            if (_fillImage) _fillImage.fillAmount = progress;

            if (progress >= 1f)
            {
                _confirmed = true;
                if (_canvasGroup) _canvasGroup.alpha = 1f;
                if (_manualTMP) _manualTMP.alpha = 0f;
            }
        }

        public void SetText(string text)
        {
            _actionTextBinding?.Clear();
            if (_manualTMP) _manualTMP.text = text;
        }

        /// <summary>
        /// ActionTagTextBinding.SetText keeps its binding in _actionTextBinding; the callback
        /// writes to the label only while the label exists.
        /// </summary>
        public void SetActionText(string source)
        {
            Utility.StringFormatter.ActionTagTextBinding.SetText(
                ref _actionTextBinding,
                this,
                source,
                text =>
                {
                    if (_manualTMP)
                    {
                        _manualTMP.text = text;
                    }
                });
        }

        public void SetTextColor(Color color)
        {
            if (_manualTMP) _manualTMP.color = color;
        }

        /// <summary>
        /// Does nothing without a stamp image, leaving _confirmed unchanged. The push target is the
        /// argument if given, else _stampTarget, else this transform.
        /// </summary>
        public void PlayConfirmStamp(Transform pushTarget = null)
        {
            if (!_stampImage)
            {
                return;
            }

            InitializeStamp();
            ResetStamp();
            if (_canvasGroup) _canvasGroup.alpha = 1f;
            if (_fillImage) _fillImage.fillAmount = 0f;
            if (_manualTMP) _manualTMP.alpha = 0f;

            _confirmed = true;
            ConfirmationStampAnimator.Animate(
                _stampImage,
                pushTarget
                    ? pushTarget
                    : _stampTarget
                        ? _stampTarget
                        : transform);
        }

        /// <summary>
        /// Captures the original scales once, on the first call from Awake or PlayConfirmStamp, so
        /// later resets return to them rather than to an animated scale.
        /// </summary>
        private void InitializeStamp()
        {
            if (_stampInitialized)
            {
                return;
            }

            _stampInitialized = true;
            if (_stampImage)
            {
                _defaultStampScale = _stampImage.transform.localScale;
            }

            if (_stampTarget)
            {
                _defaultStampTargetScale = _stampTarget.localScale;
            }
        }

        /// <summary>
        /// A scale never captured stays Vector3.zero, the default, and is replaced by one. The
        /// stamp is hidden both by zero alpha and by deactivating its object.
        /// </summary>
        private void ResetStamp()
        {
            if (!_stampImage)
            {
                return;
            }

            _stampImage.transform.localScale =
                _defaultStampScale == default ? Vector3.one : _defaultStampScale;

            var color = _stampImage.color;
            color.a = 0f;
            _stampImage.color = color;
            _stampImage.gameObject.SetActive(false);

            if (_stampTarget)
            {
                _stampTarget.localScale =
                    _defaultStampTargetScale == default
                        ? Vector3.one
                        : _defaultStampTargetScale;
            }
        }
    }
}
