/*
 * Runs a graphics settings page: it fills six controls (display, screen mode, resolution, aspect
 * ratio, vsync, frame-rate limit) from saved values and writes each choice back through the
 * save-data accessor. InitializeAsync must run once before OnPageOpen or Update do anything, since
 * both check _isInitialized. Each pull-down gets PullDownOptionData built from a settings helper,
 * and its callback parses the chosen string with that helper's TryParseValue before saving.
 * Changing display or screen mode rebuilds the resolution list, and changing vsync rebuilds the
 * frame-rate limit. Update polls for a change of display index or monitor resolution and rebuilds
 * the display and resolution lists when it sees one.
 */
#nullable enable
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace UI.Settings
{
    public class GraphicSettings : MonoBehaviour, ISettingsPage
    {
        /// <summary>
        /// Any of these may be left unassigned. CacheReferences can find the first four by child
        /// object name, but not the toggle or frame-rate cell, so a missing one is just skipped by
        /// its initializer.
        /// </summary>
        [SerializeField] PullDownCell? _displayPullDown;
        [SerializeField] PullDownCell? _screenModePullDown;
        [SerializeField] PullDownCell? _resolutionPullDown;
        [SerializeField] PullDownCell? _aspectRatioPullDown;
        [SerializeField] SelectableWindow.Cell.ToggleCell? _vSyncToggle;
        [SerializeField] PullDownCell? _frameRateLimitPullDown;

        /// <summary>
        /// Set only at the end of InitializeAsync; it gates OnPageOpen, Update and repeated
        /// initialization.
        /// </summary>
        bool _isInitialized;
        /// <summary>
        /// Last seen monitor resolution and display index, compared in Update to detect a change.
        /// InitializeResolutionPullDown also resets both, so a rebuild does not look like a new
        /// change on the next frame.
        /// </summary>
        Utility.ScreenResolutionSize _lastMonitorResolution;
        int _lastDisplayIndex;

        public void OnPageOpen()
        {
            // After initialization, each opening rebuilds every control from saved values, so the
            // page shows values changed elsewhere.
            if (!_isInitialized) return;
            InitializeDisplayPullDown();
            InitializeScreenModePullDown();
            InitializeResolutionPullDown();
            InitializeAspectRatioPullDown();
            InitializeVSyncToggle();
            InitializeFrameRateLimitPullDown();
        }

        public void OnPageClose()
        {
            // Closes any open pull-down list; the vsync toggle has no list to close.
            _displayPullDown?.Close();
            _screenModePullDown?.Close();
            _resolutionPullDown?.Close();
            _aspectRatioPullDown?.Close();
            _frameRateLimitPullDown?.Close();
        }

        void Update()
        {
            if (!_isInitialized || _resolutionPullDown == null) return;
            // No polling while the accessor reports screen settings being applied or while the
            // application lacks focus.
            if (Utility.SaveData.ZalraliaSaveDataAccessor.IsApplyingScreenSettings) return;
            if (!Application.isFocused) return;
            var currentDisplayIndex = Utility.SaveData.ZalraliaSaveDataAccessor.GetUsingDisplayIndex();
            var currentMonitorResolution = Utility.ScreenResolutionSettings.GetCurrentMonitorResolution(currentDisplayIndex);
            // Only a real change passes. For example, moving from display 0 to 1, or the monitor
            // switching resolution, triggers one refresh, after which the stored values match
            // again.
            if (currentDisplayIndex == _lastDisplayIndex && currentMonitorResolution.Equals(_lastMonitorResolution)) return;
            _lastDisplayIndex = currentDisplayIndex;
            _lastMonitorResolution = currentMonitorResolution;
            // The saved resolution is refreshed first because InitializeResolutionPullDown reads
            // it back with GetScreenResolution.
            Utility.SaveData.ZalraliaSaveDataAccessor.RefreshScreenResolutionForCurrentDisplay();
            InitializeDisplayPullDown();
            InitializeResolutionPullDown();
        }

        public UniTask InitializeAsync(CancellationToken cancellationToken)
        {
            // Repeat calls return at once. All the work is synchronous, so the returned task is
            // already complete.
            if (_isInitialized) return UniTask.CompletedTask;
            // Cancellation is checked only this once, before any work starts.
            cancellationToken.ThrowIfCancellationRequested();
            // References must be cached before the initializers run, because each initializer
            // skips a null cell.
            CacheReferences();
            InitializeDisplayPullDown();
            InitializeScreenModePullDown();
            InitializeResolutionPullDown();
            InitializeAspectRatioPullDown();
            InitializeVSyncToggle();
            InitializeFrameRateLimitPullDown();
            _isInitialized = true;
            return UniTask.CompletedTask;
        }

        void CacheReferences()
        {
            // The Unity bool check also treats a destroyed object as missing, so such a reference
            // is looked up again.
            if (!_displayPullDown) _displayPullDown = FindPullDownCell("UsingDisplay");
            if (!_screenModePullDown) _screenModePullDown = FindPullDownCell("ScreenMode");
            if (!_resolutionPullDown) _resolutionPullDown = FindPullDownCell("Resolution");
            if (!_aspectRatioPullDown) _aspectRatioPullDown = FindPullDownCell("AspectRatio");
        }

        void InitializeDisplayPullDown()
        {
            if (_displayPullDown == null) return;
            var usingDisplayIndex = Utility.SaveData.ZalraliaSaveDataAccessor.GetUsingDisplayIndex();
            var options = Utility.ScreenDisplaySettings.BuildOptions(usingDisplayIndex);
            var pullDownOptions = new PullDownOptionData[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                pullDownOptions[i] = new PullDownOptionData(options[i].Value, options[i].DisplayText);
            }
            // The selection is the display index in the helper's value-string form, the same form
            // the options use, so the cell can match it.
            _displayPullDown.Initialize(pullDownOptions, Utility.ScreenDisplaySettings.ToValueString(usingDisplayIndex), OnDisplayChanged);
        }

        void InitializeScreenModePullDown()
        {
            if (_screenModePullDown == null) return;
            var options = Utility.ScreenModeSettings.Options;
            var pullDownOptions = new PullDownOptionData[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                pullDownOptions[i] = new PullDownOptionData(options[i].Value, options[i].DisplayText);
            }
            _screenModePullDown.Initialize(
                pullDownOptions,
                Utility.SaveData.ZalraliaSaveDataAccessor.GetScreenMode().ToString(),
                OnScreenModeChanged
            );
        }

        void InitializeResolutionPullDown()
        {
            if (_resolutionPullDown == null) return;
            var usingDisplayIndex = Utility.SaveData.ZalraliaSaveDataAccessor.GetUsingDisplayIndex();
            var currentValue = Utility.SaveData.ZalraliaSaveDataAccessor.GetScreenResolution();
            var options = Utility.ScreenResolutionSettings.BuildOptions(currentValue, usingDisplayIndex);
            var pullDownOptions = new PullDownOptionData[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                pullDownOptions[i] = new PullDownOptionData(options[i].Value, options[i].DisplayText);
            }
            _resolutionPullDown.Initialize(
                pullDownOptions,
                Utility.ScreenResolutionSettings.ToValueString(currentValue),
                OnResolutionChanged
            );
            // Resetting the last seen state here keeps Update from firing again for a change this
            // rebuild already handled.
            _lastDisplayIndex = usingDisplayIndex;
            _lastMonitorResolution = Utility.ScreenResolutionSettings.GetCurrentMonitorResolution(usingDisplayIndex);
            // Resolution can be edited only in Windowed mode. In any other mode, for example
            // FullScreenWindow, the cell is disabled and shows the helper's fixed text in place of
            // the value.
            var canChangeResolution = Utility.SaveData.ZalraliaSaveDataAccessor.GetScreenMode() == FullScreenMode.Windowed;
            _resolutionPullDown.SetInteractable(canChangeResolution);
            if (!canChangeResolution)
            {
                _resolutionPullDown.SetDisplayText(Utility.ScreenResolutionSettings.GetFullScreenDisabledDisplayText());
            }
        }

        void InitializeAspectRatioPullDown()
        {
            if (_aspectRatioPullDown == null) return;
            var options = Utility.ScreenAspectRatioSettings.BuildOptions();
            var pullDownOptions = new PullDownOptionData[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                pullDownOptions[i] = new PullDownOptionData(options[i].Value, options[i].DisplayText);
            }
            var currentValue = Utility.SaveData.ZalraliaSaveDataAccessor.GetScreenAspectRatio();
            _aspectRatioPullDown.Initialize(
                pullDownOptions,
                Utility.ScreenAspectRatioSettings.ToValueString(currentValue),
                OnAspectRatioChanged
            );
        }

        /// <summary>
        /// The toggle is on only when the saved vsync count is exactly 1; any other count, 2
        /// included, shows as off. An empty label is passed.
        /// </summary>
        void InitializeVSyncToggle()
        {
            _vSyncToggle?.Initialize(
                Utility.SaveData.ZalraliaSaveDataAccessor.GetVSyncCount() == 1,
                "",
                OnVSyncChanged
            );
        }

        void InitializeFrameRateLimitPullDown()
        {
            if (_frameRateLimitPullDown == null) return;
            var options = Utility.FrameRateSettings.Options;
            var pullDownOptions = new PullDownOptionData[options.Count];
            for (var i = 0; i < options.Count; i++)
            {
                pullDownOptions[i] = new PullDownOptionData(options[i].Value, options[i].DisplayText);
            }
            _frameRateLimitPullDown.Initialize(
                pullDownOptions,
                Utility.SaveData.ZalraliaSaveDataAccessor.GetTargetFrameRate().ToString(),
                OnFrameRateLimitChanged
            );
            // The helper decides from the vsync count whether the target frame rate may change.
            // When it may not, the cell is disabled and shows fixed text in place of the saved
            // rate.
            var canChangeTargetFrameRate = Utility.FrameRateSettings.CanChangeTargetFrameRate(
                Utility.SaveData.ZalraliaSaveDataAccessor.GetVSyncCount()
            );
            _frameRateLimitPullDown.SetInteractable(canChangeTargetFrameRate);
            if (!canChangeTargetFrameRate)
            {
                _frameRateLimitPullDown.SetDisplayText(Utility.FrameRateSettings.GetVSyncDisabledDisplayText());
            }
        }

        /// <summary>
        /// In every callback, a string that fails to parse is ignored without saving. The
        /// resolution list is rebuilt because its options depend on the display index.
        /// </summary>
        void OnDisplayChanged(string value)
        {
            if (!Utility.ScreenDisplaySettings.TryParseValue(value, out var usingDisplayIndex)) return;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetUsingDisplayIndex(usingDisplayIndex);
            InitializeResolutionPullDown();
        }

        void OnScreenModeChanged(string value)
        {
            // The resolution cell is rebuilt because whether it can be edited depends on the new
            // mode being Windowed.
            if (!Utility.ScreenModeSettings.TryParseValue(value, out var screenMode)) return;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetScreenMode(screenMode);
            InitializeResolutionPullDown();
        }

        /// <summary>
        /// Static because nothing on the page depends on this value, so no control is rebuilt.
        /// </summary>
        static void OnResolutionChanged(string value)
        {
            if (!Utility.ScreenResolutionSettings.TryParseValue(value, out var resolutionValue)) return;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetScreenResolution(resolutionValue);
        }

        static void OnAspectRatioChanged(string value)
        {
            if (!Utility.ScreenAspectRatioSettings.TryParseValue(value, out var aspectRatio)) return;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetScreenAspectRatio(aspectRatio);
        }

        void OnVSyncChanged(bool value)
        {
            // Checked saves 1 and unchecked saves 0. The frame-rate cell is rebuilt because
            // whether it can be edited depends on this count.
            Utility.SaveData.ZalraliaSaveDataAccessor.SetVSyncCount(value ? 1 : 0);
            InitializeFrameRateLimitPullDown();
        }

        static void OnFrameRateLimitChanged(string value)
        {
            if (!Utility.FrameRateSettings.TryParseValue(value, out var frameRateLimit)) return;
            Utility.SaveData.ZalraliaSaveDataAccessor.SetTargetFrameRate(frameRateLimit);
        }

        /// <summary>
        /// Returns the first PullDownCell at or under the named object, inactive ones included, or
        /// null when no object has that name.
        /// </summary>
        PullDownCell? FindPullDownCell(string objectName)
        {
            var target = FindChildGameObject(objectName);
            return target ? target.GetComponentInChildren<PullDownCell>(true) : null;
        }

        GameObject? FindChildGameObject(string objectName)
        {
            // The search includes inactive objects and this object itself. Names must match
            // exactly, and when several share a name, the first in GetComponentsInChildren order
            // wins.
            var transforms = GetComponentsInChildren<Transform>(true);
            foreach (var t in transforms)
            {
                if (t.name == objectName) return t.gameObject;
            }
            return null;
        }
    }

    /// <summary>
    /// Immutable option pair. Value is in the same string form the page uses for the current
    /// selection and parses in its callbacks, and DisplayText is the label.
    /// </summary>
    public readonly struct PullDownOptionData
    {
        public readonly string Value;
        public readonly string DisplayText;

        public PullDownOptionData(string value, string displayText)
        {
            Value = value;
            DisplayText = displayText;
        }
    }
}
