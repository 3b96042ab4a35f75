/*
 * Pacts that replace the pool's always-active pact with a given pact, with an optional step that
 * loads the new pact's sprite ahead of time. PrepareEffectAsync loads the sprite and marks the
 * pact prepared. ExecuteEffect then overrides synchronously, or without preparation falls back to
 * the pool's async override. CancelPreparedEffect unloads the sprite only when preparation itself
 * loaded it. A sealed subclass adds a fixed item grant after the replacement.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Utility.Localization;
using Utility.StringFormatter;
using Items.Inventory;

namespace Pact.Pacts.ReplaceFreeRollPacts
{
    public sealed class FixSellFamsPact : ReplaceAlwaysPact
    {
        public const int SummonerGrantCount = 10;

        public FixSellFamsPact(
            PactBase toSetPact,
            PactPool pactPool,
            PactProperty property) : base(toSetPact, pactPool, property)
        {
        }

        protected override string GenerateDescription()
        {
            // The grant line is appended to the base replacement text, giving "<base text>\n<Get>
            // : \n<localized Summon-Summoner name> x 10".
            return new StringBuilder(base.GenerateDescription())
                .Append('\n')
                .Append(LocalizedTextGetter.GetPactData("Get"))
                .Append(" : \n")
                .Append(LocalizedTextGetter.GetItemData("Summon-Summoner"))
                .Append(" x ")
                .Append(SummonerGrantCount.ToString(CultureInfo.InvariantCulture))
                .ToString();
        }

        public override async UniTask ExecuteEffect()
        {
            // The replacement is awaited first, so the 10 items are deposited only if
            // base.ExecuteEffect completes without throwing.
            await base.ExecuteEffect();
            InventoryManager.playerInventory.GetDepositor().Deposit("Summon-Summoner", SummonerGrantCount);
        }
    }

    public class ReplaceAlwaysPact : PactBase
    {
        private readonly PactBase _toSetPact;
        private readonly PactPool _toSetPactPool;
        /// <summary>
        /// _isPrepared marks that a prepared override can run synchronously. _loadedByPreparation
        /// records whether preparation loaded the sprite itself, so cancelling unloads only that
        /// sprite and leaves one that was already loaded alone.
        /// </summary>
        private bool _isPrepared;
        private bool _loadedByPreparation;

        public ReplaceAlwaysPact(PactBase pactBase,
                                PactPool pactPool,
                                PactProperty property) : base (property)
        {
            _toSetPact = pactBase;
            _toSetPactPool = pactPool;
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData("ReplaceFreeRollPactD")
                .Replace("<name_current_pact>", GetContextualDescriptionValue(
                    "<name_current_pact>",
                    () => _toSetPactPool.GetAlwaysPactName(),
                    context => context.GetDefaultAlwaysPactName()))
                .Replace("<name_pact>", _toSetPact == null
                    ? "-"
                    : TableLinkReplacer.CreatePactLink(
                        _toSetPact.GetName(),
                        _toSetPact.GetPactID(), true));
        }

        public override async UniTask PrepareEffectAsync(CancellationToken cancellationToken)
        {
            // Any earlier preparation is released first, so preparing twice does not leave the
            // first call's sprite loaded.
            CancelPreparedEffect();
            if (_toSetPactPool == null || _toSetPact == null) return;
            _loadedByPreparation = !_toSetPact.IsSpriteLoaded;
            await _toSetPact.LoadSpriteAsync(cancellationToken);
            // If cancellation comes after the load, _isPrepared stays false while
            // _loadedByPreparation may already be true, so a later CancelPreparedEffect can still
            // unload the sprite.
            cancellationToken.ThrowIfCancellationRequested();
            _isPrepared = true;
        }

        public override UniTask ExecuteEffect()
        {
            if (_toSetPactPool == null || _toSetPact == null) return UniTask.CompletedTask;
            if (_isPrepared)
            {
                _toSetPactPool.OverrideAlwaysPact(_toSetPact);
                // The flags are cleared without unloading, so a later CancelPreparedEffect leaves
                // loaded the sprite of the pact just passed to OverrideAlwaysPact.
                _isPrepared = false;
                _loadedByPreparation = false;
                return UniTask.CompletedTask;
            }

            // On the unprepared path, the async override is tied to the GameStateManager's destroy
            // token, or to CancellationToken.None when no manager instance exists.
            var manager = GameState.GameStateManager.Instance;
            var token = manager != null
                ? manager.GetCancellationTokenOnDestroy()
                : CancellationToken.None;
            return _toSetPactPool.OverrideAlwaysPactAsync(_toSetPact, token);
        }

        public override void CancelPreparedEffect()
        {
            if (_loadedByPreparation) _toSetPact?.UnloadSprite();
            _isPrepared = false;
            _loadedByPreparation = false;
        }
    }
}
