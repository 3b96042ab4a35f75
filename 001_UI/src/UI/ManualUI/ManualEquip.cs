/*
 * Fills serialized lists of command cells from matching lists of action-tag texts. Each text goes
 * through ActionTagReplacer.ConvertActionTag, and the result goes to ManualCommandSetter, either
 * as a single command or as a pair. Initialize must be called once to subscribe to binding
 * changes, after which rebinding, re-enabling and further Initialize calls all refresh the cells.
 * Each refresh checks that every cell list is as long as its text list and throws before touching
 * any cell if not.
 */
using System;
using System.Collections.Generic;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.ManualUI
{
    public class ManualEquip : MonoBehaviour
    {
        /// <summary>
        /// A serialized text pair, matched by index to the entry of _pair at the same position.
        /// </summary>
        [Serializable]
        private class ManualTextPair
        {
            public string text1;
            public string text2;
        }

        /// <summary>
        /// _single[i] shows _singleText[i]; both lists must have the same count.
        /// </summary>
        [SerializeField] List<ManualCommandCell> _single;
        [SerializeField] List<string> _singleText;

        [SerializeField] List<ManualCommandCellPair> _pair;
        [SerializeField] List<ManualTextPair> _pairText;

        /// <summary>
        /// Guards the subscription so repeated Initialize calls do not stack handlers; it also
        /// keeps OnEnable from refreshing before Initialize has run.
        /// </summary>
        bool _isInitialized;
        readonly ManualCommandSetter _commandSetter = new ManualCommandSetter();

        public void Initialize()
        {
            if (!_isInitialized)
            {
                _isInitialized = true;
                // キー割り当ての変更時に表示を更新する。
                ActionTagReplacer.BindingsChanged
                    .Subscribe(_ =>
                    {
                        // Unity's bool conversion is false once the component is destroyed, so a
                        // late notification does not touch destroyed cells; AddTo(this) ties the
                        // subscription to this component's lifetime.
                        if (this)
                        {
                            RefreshCommands();
                        }
                    })
                    .AddTo(this);
            }

            // 呼ばれる順に依存しない。
            RefreshCommands();
        }

        /// <summary>
        /// Refreshes on every re-enable after initialization, so the cells show current bindings
        /// even if they changed while the object was inactive.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (!_isInitialized)
            {
                return;
            }

            RefreshCommands();
        }

        void RefreshCommands()
        {
            // Every text is converted on each refresh, so the cells reflect the current key
            // bindings rather than those at startup.
            Func<string, string> toNextCommand = ActionTagReplacer.ConvertActionTag;

            // The count checks run before either loop, so a mismatch leaves all cells unchanged.
            if (_single.Count != _singleText.Count)
            {
                throw new Exception("_single.Count must be same as _singleText.Count");
            }

            if (_pair.Count != _pairText.Count)
            {
                throw new Exception("_pair.Count must be same as _pairText.Count");
            }

            for (var i = 0; i < _single.Count; i++)
            {
                string key = toNextCommand(_singleText[i]);
                _commandSetter.SetCommandSingle(key, _single[i]);
            }

            for (var i = 0; i < _pair.Count; i++)
            {
                string key1 = toNextCommand(_pairText[i].text1);
                string key2 = toNextCommand(_pairText[i].text2);
                // Both texts of a pair are converted before comparison, so two tags that map to
                // the same keys collapse into one shown command.
                _commandSetter.SetCommandPair(key1, key2, _pair[i].cell1, _pair[i].cell2);
            }
        }

        /// <summary>
        /// Two cells filled together by SetCommandPair, matched by index to _pairText.
        /// </summary>
        [Serializable]
        class ManualCommandCellPair
        {
            public ManualCommandCell cell1;
            public ManualCommandCell cell2;
        }
    }
}
