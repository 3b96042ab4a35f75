/*
 * Keeps the raw tagged source of a text component and writes the converted text through writeText.
 * It writes once on SetText and again whenever key config changes. The binding is tied to the
 * owner with AddTo, so it is disposed with the owner. After Dispose, or once the owner is
 * destroyed, refreshes do nothing.
 */
using System;
using R3;
using UI;
using UnityEngine;
using Utility.SaveData;

namespace Utility.StringFormatter
{
    /// <summary>
    /// ActionTag を含むTMP表示テキストを後追い再変換できる形で保持する。
    /// </summary>
    public sealed class ActionTagTextBinding : IDisposable
    {
        private readonly Component _owner;
        private readonly Action<string> _writeText;
        private readonly IDisposable _subscription;
        private string _source;
        private bool _hasSource;
        private bool _disposed;

        public ActionTagTextBinding(Component owner, Action<string> writeText)
        {
            _owner = owner;
            _writeText = writeText;
            // Listens to OnKeyConfigChanged, not ActionTagReplacer.BindingsChanged.
            _subscription = ZalraliaSaveDataAccessor.OnKeyConfigChanged.Subscribe(_ => Refresh());
            this.AddTo(owner);
        }

        public void SetText(string source)
        {
            // Null becomes "", so a later refresh writes the converted empty string.
            _source = source ?? string.Empty;
            _hasSource = true;
            Refresh();
        }

        public static void SetText(ref ActionTagTextBinding binding, Component owner, string source,
            Action<string> writeText)
        {
            // Creates the binding only on first use. Later calls keep the original owner and
            // writeText and change only the source.
            binding ??= new ActionTagTextBinding(owner, writeText);
            binding.SetText(source);
        }

        /// <summary>
        /// Does not touch the displayed text. It only stops later refreshes until SetText is called
        /// again.
        /// </summary>
        public void Clear()
        {
            _hasSource = false;
            _source = null;
        }

        public void Refresh()
        {
            // !_owner uses Unity's object test, so a destroyed owner also stops writes.
            if (_disposed || !_owner || !_hasSource)
                return;

            _writeText(ActionTagReplacer.ConvertActionTagWithBracket(_source));
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _subscription.Dispose();
            Clear();
        }
    }
}
