/*
 * A row in a settings list that shows either a toggle or an integer slider, as its definition
 * selects. Values are read through the definition's getter delegate and written through its setter
 * delegate. BasicSettingsItemDefinition has two constructors, and each one sets the input type and
 * fills only that type's delegate pair. Initialize binds a row once. SyncValue later refreshes the
 * shown value from the getter without firing change events.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Settings
{
    public class BasicSettingsItem : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI _nameTMP;
        [SerializeField] TextMeshProUGUI _descriptionTMP;

        [SerializeField] GameObject _toggleRoot;
        [SerializeField] Toggle _toggle;

        [SerializeField] GameObject _sliderRoot;
        [SerializeField] Slider _slider;
        [SerializeField] TextMeshProUGUI _valueTMP;
        [SerializeField] TextMeshProUGUI _minTMP;
        [SerializeField] TextMeshProUGUI _maxTMP;

        BasicSettingsItemDefinition _definition;
        bool _initialized;

        /// <summary>
        /// The first call wins; later calls, even with another definition, are ignored, which also
        /// prevents duplicate listeners.
        /// </summary>
        public void Initialize(BasicSettingsItemDefinition def)
        {
            if (_initialized) return;
            _initialized = true;
            _definition = def;

            _nameTMP.text = Utility.Localization.LocalizedTextGetter.GetMessageData(def.NameLocalizationKey);
            // The description label is optional; an empty or null key gives empty text with no
            // localization lookup.
            if (_descriptionTMP != null)
                _descriptionTMP.text = string.IsNullOrEmpty(def.DescriptionLocalizationKey)
                    ? ""
                    : Utility.Localization.LocalizedTextGetter.GetMessageData(def.DescriptionLocalizationKey);

            switch (def.InputType)
            {
                case BasicSettingsInputType.Toggle:
                    _toggleRoot.SetActive(true);
                    _sliderRoot.SetActive(false);
                    // The value is set without notification before the listener is added, so
                    // showing the current value never calls the setter.
                    _toggle.SetIsOnWithoutNotify(def.GetterBool());
                    _toggle.onValueChanged.AddListener(OnToggleChanged);
                    break;

                case BasicSettingsInputType.Slider:
                    _toggleRoot.SetActive(false);
                    _sliderRoot.SetActive(true);
                    _slider.minValue = def.SliderMin;
                    _slider.maxValue = def.SliderMax;
                    // Whole numbers make the slider snap to integers from SliderMin to SliderMax;
                    // the defaults 0 and 10 give 11 positions.
                    _slider.wholeNumbers = true;
                    float val = def.GetterFloat();
                    _slider.SetValueWithoutNotify(val);
                    UpdateValueText(val);
                    if (_minTMP != null) _minTMP.text = def.SliderMin.ToString();
                    if (_maxTMP != null) _maxTMP.text = def.SliderMax.ToString();
                    _slider.onValueChanged.AddListener(OnSliderChanged);
                    break;
            }
        }

        public void SyncValue()
        {
            // Before Initialize there is no definition, so the call does nothing.
            if (_definition == null) return;
            switch (_definition.InputType)
            {
                case BasicSettingsInputType.Toggle:
                    _toggle.SetIsOnWithoutNotify(_definition.GetterBool());
                    break;
                case BasicSettingsInputType.Slider:
                    float val = _definition.GetterFloat();
                    _slider.SetValueWithoutNotify(val);
                    UpdateValueText(val);
                    break;
            }
        }

        void OnToggleChanged(bool value)
        {
            _definition.SetterBool(value);
        }

        /// <summary>
        /// The setter runs before the label update, so the label shows the value just written.
        /// </summary>
        void OnSliderChanged(float value)
        {
            _definition.SetterFloat(value);
            UpdateValueText(value);
        }

        void UpdateValueText(float value)
        {
            if (_valueTMP != null)
                _valueTMP.text = Mathf.RoundToInt(value).ToString();
        }
    }

    /// <summary>
    /// Only the delegates for the chosen input type are set; the other pair stays null, and
    /// invoking it would throw.
    /// </summary>
    public class BasicSettingsItemDefinition
    {
        public readonly string NameLocalizationKey;
        public readonly string DescriptionLocalizationKey;
        public readonly BasicSettingsInputType InputType;
        public readonly int SliderMin;
        public readonly int SliderMax;
        public readonly Func<float> GetterFloat;
        public readonly Action<float> SetterFloat;
        public readonly Func<bool> GetterBool;
        public readonly Action<bool> SetterBool;

        /// <summary>
        /// With no description key given, the description is empty and the row shows blank text.
        /// </summary>
        public BasicSettingsItemDefinition(string nameKey, Func<float> getterFloat, Action<float> setterFloat,
            int sliderMin = 0, int sliderMax = 10, string descKey = "")
        {
            NameLocalizationKey = nameKey;
            DescriptionLocalizationKey = descKey;
            InputType = BasicSettingsInputType.Slider;
            SliderMin = sliderMin;
            SliderMax = sliderMax;
            GetterFloat = getterFloat;
            SetterFloat = setterFloat;
        }

        public BasicSettingsItemDefinition(string nameKey, Func<bool> getterBool, Action<bool> setterBool,
            string descKey = "")
        {
            NameLocalizationKey = nameKey;
            DescriptionLocalizationKey = descKey;
            InputType = BasicSettingsInputType.Toggle;
            GetterBool = getterBool;
            SetterBool = setterBool;
        }
    }
}
