/*
 * Unlocks one recipe for a crafter, grants one summon item for that crafter, and builds the text
 * and presentation shown for the Pact. The crafter kind is read once from the recipe database at
 * construction. Recipe text comes either from the live runtime recipe or from the catalog
 * definition, chosen by base-class helpers. Both sources go through CreateRecipeDescription, which
 * reuses the instance StringBuilders. Subclasses can add effect lines by overriding
 * AppendAdditionalEffectDescriptions and can wrap ExecuteEffect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Items.Tag;
using Items.Craft;
using R3;
using Telemetry;
using UnityEngine;
using Utility.Localization;
using Utility.StringFormatter;

namespace Pact.Pacts.AddRecipePacts
{
    /// <summary>
    /// 指定された作業場にレシピと触媒を1つずつ追加するPact。
    /// </summary>
    public class AddRecipePact : PactBase
    {
        private readonly string _recipeID;
        private readonly CrafterKind _crafterKind;

        //説明文
        private readonly StringBuilder _descSbIngredient = new StringBuilder();
        /// <summary>
        /// Cleared before each use. _descSbAll is shared between GenerateDescription and
        /// CreateRecipeDescription, so the order in which their results are turned into strings
        /// matters.
        /// </summary>
        private readonly StringBuilder _descSbResult = new StringBuilder();
        private readonly StringBuilder _descSbAll = new StringBuilder();
        /// <summary>
        /// AddRecipePactを作成します。
        /// </summary>
        /// <param name="pactProperty">Pact property to configure</param>
        /// <param name="recipeID">Recipe ID to configure</param>
        public AddRecipePact(PactProperty pactProperty, string recipeID) : base(pactProperty)
        {
            // The recipe ID must exist in the database when the Pact is constructed. The crafter
            // kind is then fixed for the life of the instance.
            RecipeDefinition recipeDefinition = RecipeDatabase.GetRequiredDefinition(recipeID);
            _crafterKind = recipeDefinition.Crafter;
            _recipeID = recipeID;
        }

        public override PactDescriptionTemplateKind DescriptionTemplateKind =>
            PactDescriptionTemplateKind.DescRecipe;

        /// <summary>
        /// Ties the description to the runtime recipe's change stream, so any change to that recipe
        /// invalidates the shown text. GetAddRecipe is evaluated each time this property is read.
        /// </summary>
        public override Observable<Unit> DescriptionPresentationInvalidated =>
            GetAddRecipe().OnChanged;

        protected override PactDescriptionPresentation GenerateDescriptionPresentation()
        {
            RecipeDisplayPresentation recipePresentation;
            // With a catalog context, the presentation is built from the static definition.
            // Otherwise it is built from the recipe RecipeManagers currently holds for this
            // crafter.
            if (TryGetCatalogDescriptionContext(out PactCatalogDescriptionContext context))
            {
                RecipeDefinition recipeDefinition = context.GetRequiredRecipeDefinition(_recipeID);
                recipePresentation = RecipeDisplayPresentation.Create(recipeDefinition);
            }
            else
            {
                recipePresentation = RecipeDisplayPresentation.Create(
                    GetAddRecipe(),
                    _crafterKind);
            }

            return PactDescriptionPresentation.CreateRecipe(
                GetDescription(),
                GetFlavourText(),
                TableLinkReplacer.ReplaceAllLinks(CreateRecipeUnlockHeading()),
                TableLinkReplacer.ReplaceAllLinks(CreateAdditionalEffectsDescription()),
                recipePresentation);
        }
        /// <summary>
        /// 説明文を作成します。
        /// </summary>
        /// <returns>Description to use</returns>
        protected override string GenerateDescription()
        {
            // The key and both builders go to the base helper, which decides which builder
            // supplies the recipe text.
            string all = GetContextualDescriptionValue(
                "<runtime_recipe>",
                CreateRuntimeRecipeDescription,
                CreateCatalogRecipeDescription);
            // all is already a string, so clearing the shared builder here does not lose the
            // recipe text that CreateRecipeDescription wrote into it.
            _descSbAll.Clear();
            return _descSbAll
                .Append(CreateRecipeUnlockHeading())
                .Append("\n")
                .Append(all)
                .Append("\n")
                .Append(CreateAdditionalEffectsDescription()).ToString();
        }

        private string CreateRecipeUnlockHeading()
        {
            // Produces two lines: the localized unlock heading, then the crafter's localized name
            // followed by " :".
            return new StringBuilder()
                .Append(LocalizedTextGetter.GetPactData("NewRecipeUnlock"))
                .Append("\n")
                .Append(LocalizedTextGetter.GetCharacterData(_crafterKind))
                .Append(" :")
                .ToString();
        }

        private string CreateAdditionalEffectsDescription()
        {
            List<string> descriptions = new List<string>();
            AppendAdditionalEffectDescriptions(descriptions);
            // The crafter grant line always comes last, after any lines a subclass adds. In
            // localized form it reads like "Get : <crafter name> x 1".
            descriptions.Add(new StringBuilder()
                .Append(LocalizedTextGetter.GetPactData("Get"))
                .Append(" : ")
                .Append(LocalizedTextGetter.GetCharacterData(_crafterKind))
                .Append(" x 1")
                .ToString());
            return string.Join("\n", descriptions);
        }

        /// <summary>
        /// Empty by default. Each line an override adds appears above the crafter grant line.
        /// </summary>
        protected virtual void AppendAdditionalEffectDescriptions(ICollection<string> descriptions)
        {
        }

        private string CreateRuntimeRecipeDescription()
        {
            Recipe addRecipe = GetAddRecipe();
            return CreateRecipeDescription(
                CreateDisplayValues(addRecipe.Ingredients),
                CreateDisplayValue(addRecipe.Result),
                addRecipe.RequireTime);
        }

        private string CreateCatalogRecipeDescription(PactCatalogDescriptionContext context)
        {
            RecipeDefinition recipeDefinition = context.GetRequiredRecipeDefinition(_recipeID);
            return CreateRecipeDescription(
                CreateDisplayValues(recipeDefinition.Ingredients),
                CreateDisplayValue(recipeDefinition.Result),
                recipeDefinition.RequireTime);
        }

        private string CreateRecipeDescription(
            IEnumerable<RecipeDisplayValue> ingredients,
            RecipeDisplayValue result,
            float requireTime)
        {
            _descSbIngredient.Clear();
            bool hasIngredient = false;
            // hasIngredient detects an empty sequence, since the lazy sequence is enumerated only
            // here. With no ingredients, the localized "Nothing" text is used instead.
            foreach (RecipeDisplayValue value in ingredients)
            {
                hasIngredient = true;
                _descSbIngredient.Append(value.Name).Append(" x ").Append(value.Count).Append("\n");
            }
            if (!hasIngredient)
            {
                _descSbIngredient.Append(LocalizedTextGetter.GetMessageData("Nothing"));
            }

            _descSbResult.Clear();
            _descSbResult.Append(result.Name).Append(" x ").Append(result.Count);

            _descSbAll.Clear();
            // For two ingredients the text reads "A x 2\nB x 1\n = C x 1(3" plus the localized
            // unit and ")". Each ingredient keeps its trailing newline, so " = " starts a new
            // line. requireTime is appended using current-culture float formatting.
            return _descSbAll
                    .Append(_descSbIngredient)
                    .Append(" = ")
                    .Append(_descSbResult)
                    .Append("(")
                    .Append(requireTime)
                    .Append(LocalizedTextGetter.GetPactData("sec"))
                    .Append(")")
                    .ToString();
        }

        private static IEnumerable<RecipeDisplayValue> CreateDisplayValues(IEnumerable<ValueCount> values)
        {
            foreach (ValueCount value in values)
            {
                yield return CreateDisplayValue(value);
            }
        }

        private static IEnumerable<RecipeDisplayValue> CreateDisplayValues(IEnumerable<RecipeValueDefinition> definitions)
        {
            foreach (RecipeValueDefinition definition in definitions)
            {
                yield return CreateDisplayValue(definition);
            }
        }

        private static RecipeDisplayValue CreateDisplayValue(ValueCount value)
        {
            // Only ItemCount and TagCount are handled. Any other subtype throws, and so does a
            // null value, because no type pattern matches null.
            switch (value)
            {
                case ItemCount itemCount:
                    return new RecipeDisplayValue(
                        ItemParamGetter.GetName(itemCount.ItemID),
                        itemCount.Count);
                case TagCount tagCount:
                    return new RecipeDisplayValue(
                        TagParamGetter.GetName(tagCount.TagID),
                        tagCount.Count);
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(value),
                        value,
                        "Unknown recipe value type.");
            }
        }

        private static RecipeDisplayValue CreateDisplayValue(RecipeValueDefinition definition)
        {
            // Catalog definitions use the same mapping: Key is looked up as an item or tag name
            // according to Type, and any other Type throws.
            string displayName = definition.Type switch
            {
                RecipeValueType.Item => ItemParamGetter.GetName(definition.Key),
                RecipeValueType.Tag => TagParamGetter.GetName(definition.Key),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(definition.Type),
                    definition.Type,
                    "Unknown recipe value type.")
            };
            return new RecipeDisplayValue(displayName, definition.Count);
        }

        /// <summary>
        /// Pairs a display name with a count, so runtime and catalog recipes share one formatting
        /// path.
        /// </summary>
        private readonly struct RecipeDisplayValue
        {
            public RecipeDisplayValue(string name, int count)
            {
                Name = name;
                Count = count;
            }

            public string Name { get; }

            public int Count { get; }
        }
        /// <summary>
        /// エフェクトを実行します。
        /// </summary>
        /// <returns>Async UniTask operation</returns>
        public override UniTask ExecuteEffect()
        {
            // The Smelter stat is marked only when TryAddRecipeIfMissing returns true and the ID
            // matches. The crafter item below is granted in either case.
            if (RecipeManagers.instance.TryAddRecipeIfMissing(_crafterKind, _recipeID)
                && _recipeID == "Smelter")
            {
                SteamStatsRecorder.MarkTornRecipeEnabled();
            }
            AddCrafter(_crafterKind);
            return UniTask.CompletedTask;
        }

        private Recipe GetAddRecipe()
        {
            return RecipeManagers.instance.GetRuntimeRecipe(_crafterKind, _recipeID);
        }

        private void AddCrafter(CrafterKind kind, int addCount = 1)
        {
            // Without a player inventory the crafter grant is skipped, while the recipe unlock
            // above has already happened.
            InventoryDB db = InventoryManager.playerInventory?.GetDB();
            if (db == null) return;

            // The item ID is "Summon-" followed by the enum name, so a kind named X gives
            // "Summon-X". One unit is added by default.
            ItemCount itemCount = new ItemCount(new StringBuilder().Append("Summon-").Append(kind).ToString(), addCount);
            db.AddRecord(itemCount);
        }
    }
}
