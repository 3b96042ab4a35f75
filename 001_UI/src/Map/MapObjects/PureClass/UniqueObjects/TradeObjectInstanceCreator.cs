/*
 * Builds a TradeObject on a prefab instance. CreateAsync checks the build policy and its arguments
 * and requires a TradeObjectView on the pivot. It fills that view's preview according to the trade
 * type, getting the icon sprite along the way, then constructs the TradeObject and attaches or
 * reuses a click receiver bound to it. Preview helpers look up the reward for the trade ID in the
 * TradeObjectMaster repository, so the master must be initialized first. A missing reward leaves a
 * null sprite, and pact sprite load failures other than cancellation are logged and fall back to
 * that null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using global::AddressableSystems;
using global::BaseSystem;
using global::Items.Craft;
using global::Items.IDemands;
using global::Items.Tag;
using global::Map.MapObjects.Mono;
using global::Pact.MasterData;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TradeObjectInstanceCreator
    {
        public const string PrefabAddress = "TradeObjectBase";
        /// <summary>
        /// Built once per creator instance; recipe previews look reward recipe IDs up here, and an
        /// unknown ID falls back to an empty recipe preview.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Recipe> _recipes = RecipeDatabase.CreateRecipes();

        public async UniTask<TradeObject> CreateAsync(
            TradeObjectPropertyDefinition definition,
            GameObject pivot,
            DemandProgressLedger progressLedger,
            global::Map.GridManagerHelpers.MapObjectDictionary mapObjectDictionary,
            CancellationToken ct = default)
        {
            // Runs before the argument checks, so a blocked spawn throws even when the arguments
            // are null.
            BuildContentPolicy.ThrowIfTradeObjectSpawnUnavailable();

            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Uses Unity's bool conversion, so a destroyed GameObject is rejected as well as a
            // null one.
            if (!pivot)
            {
                throw new ArgumentNullException(nameof(pivot));
            }

            if (progressLedger == null)
            {
                throw new ArgumentNullException(nameof(progressLedger));
            }

            if (!pivot.TryGetComponent(out TradeObjectView view))
            {
                throw new InvalidOperationException("TradeObjectBase prefab requires TradeObjectView.");
            }

            // Awaited before the TradeObject exists because its constructor takes the icon;
            // cancellation here ends creation before anything is constructed.
            var icon = await ApplyPreviewAsync(definition, view, ct);

            // includeInactive is true, so a MainRenderer on a disabled child is found too; the
            // result is null if the hierarchy has none.
            var mainRenderer = pivot.GetComponentInChildren<MainRenderer>(true);
            var tradeObject = new TradeObject(definition, pivot, icon, mainRenderer, view, progressLedger, mapObjectDictionary);

            // Done last so the receiver is bound to a fully constructed object.
            RegisterClickReceiver(pivot, tradeObject);
            
            return tradeObject;
        }

        private async UniTask<Sprite> ApplyPreviewAsync(TradeObjectPropertyDefinition definition, TradeObjectView view, CancellationToken ct)
        {
            // The token is checked once here; only the pact branch awaits, and the other branches
            // complete synchronously.
            ct.ThrowIfCancellationRequested();

            switch (definition.TradeType)
            {
                case TradeObjectType.TradePact:
                    return await ApplyPactPreviewAsync(definition, view, ct);
                case TradeObjectType.TradeRecipe:
                    return ApplyRecipePreview(definition, view);
                case TradeObjectType.TradeFam:
                    return ApplyBasicPreview(definition, view, isTag: false);
                case TradeObjectType.TradeTag:
                    return ApplyBasicPreview(definition, view, isTag: true);
                default:
                    throw new ArgumentOutOfRangeException(nameof(definition.TradeType), definition.TradeType, null);
            }
        }

        private async UniTask<Sprite> ApplyPactPreviewAsync(TradeObjectPropertyDefinition definition, TradeObjectView view, CancellationToken ct)
        {
            Sprite sprite = null;
            if (TradeObjectMaster.GetRepository().TryGetPactReward(definition.TradeID, out var reward))
            {
                // The null sprite is passed as the fallback, so an unknown pact or a failed load
                // still yields null and the view shows an empty pact.
                sprite = await LoadPactSpriteAsync(reward.PactID, sprite, ct);
            }

            view.ShowPact(sprite);
            return sprite;
        }

        private Sprite ApplyRecipePreview(TradeObjectPropertyDefinition definition, TradeObjectView view)
        {
            Sprite sprite = null;
            if (TradeObjectMaster.GetRepository().TryGetRecipeReward(definition.TradeID, out var reward)
                && _recipes.TryGetValue(reward.RecipeID, out var recipe))
            {
                view.ShowRecipe(recipe);
                // The recipe is shown even when its Result or that result's sprite is null; in
                // that case the null fallback is returned as the icon.
                return recipe.Result?.GetSprite() ?? sprite;
            }

            // Reached both when the trade has no recipe reward and when the reward's recipe ID is
            // not in _recipes.
            view.ShowRecipe(null);
            return sprite;
        }

        private Sprite ApplyBasicPreview(TradeObjectPropertyDefinition definition, TradeObjectView view, bool isTag)
        {
            Sprite sprite = null;
            var repository = TradeObjectMaster.GetRepository();
            // isTag picks which lookup runs; e.g. a TradeTag with no tag reward does not try the
            // fam lookup, so the sprite stays null.
            if (isTag && repository.TryGetTagReward(definition.TradeID, out var tagReward))
            {
                sprite = TagParamGetter.GetSprite(tagReward.RewardID);
            }
            else if (!isTag && repository.TryGetFamReward(definition.TradeID, out var famReward))
            {
                sprite = global::Items.ItemParamGetter.GetSprite(famReward.RewardID);
            }

            view.ShowBasic(sprite);
            return sprite;
        }

        private static async UniTask<Sprite> LoadPactSpriteAsync(string pactID, Sprite fallback, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            if (!PactMaster.TryGetProperty(pactID, out PactPropertyDefinition definition))
            {
                return fallback;
            }

            try
            {
                // Addresses known to ItemParamGetter load through its large-sprite path with the
                // token; any other address goes to Addressables, which is not given the token.
                if (global::Items.ItemParamGetter.HasItem(definition.SpriteAddress))
                {
                    return await global::Items.ItemParamGetter.LoadLargeSpriteAsync(definition.SpriteAddress, ct);
                }

                return await AddressablesLoader.LoadAssetAsync<Sprite>(definition.SpriteAddress);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TradeObjectInstanceCreator] Failed to load pact sprite: {pactID}. {e.Message}");
                return fallback;
            }
        }

        private static void RegisterClickReceiver(GameObject pivot, TradeObject tradeObject)
        {
            // The pivot may have been destroyed while the preview was awaited; in that case
            // registration is skipped.
            if (!pivot)
            {
                return;
            }

            // Reusing an existing receiver keeps repeated creation on the same pivot from stacking
            // components.
            if (!pivot.TryGetComponent(out TradeObjectClickReceiver clickReceiver))
            {
                clickReceiver = pivot.AddComponent<TradeObjectClickReceiver>();
            }

            clickReceiver.SetMapObject(tradeObject);
        }
    }
}
