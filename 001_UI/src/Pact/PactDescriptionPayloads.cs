/*
 * Immutable description models for the UI. A presentation pairs description and flavour text with
 * a payload whose kind selects the template: plain text, or text around a recipe. Recipe models
 * copy each value they receive in their constructors, so DeepCopy on a presentation, payload or
 * recipe yields new objects at every level. CollectInfoReferences walks the description, the
 * flavour and then the payload contents into a collector built over the master repository.
 */
using System.Linq;
using Items.Craft;

namespace Pact
{
    /// <summary>
    /// Base for template payloads; each subclass fixes its TemplateKind, which PactBase compares
    /// against a pact's declared kind.
    /// </summary>
    public abstract class PactDescriptionPayload
    {
        public abstract PactDescriptionTemplateKind TemplateKind { get; }

        public abstract PactDescriptionPayload DeepCopy();

        public abstract void CollectInfoReferences(
            PactInfoReferenceCollector collector);
    }

    public sealed class PactTextDescriptionPayload : PactDescriptionPayload
    {
        public PactTextDescriptionPayload(string text)
        {
            // Null text is stored as empty.
            Text = text ?? string.Empty;
        }

        public string Text { get; }

        public override PactDescriptionTemplateKind TemplateKind =>
            PactDescriptionTemplateKind.DescOnlyText;

        public override PactDescriptionPayload DeepCopy()
        {
            return new PactTextDescriptionPayload(Text);
        }

        public override void CollectInfoReferences(
            PactInfoReferenceCollector collector)
        {
            // A null collector is ignored.
            collector?.AddText(Text);
        }
    }

    public sealed class PactRecipeDescriptionPayload : PactDescriptionPayload
    {
        public PactRecipeDescriptionPayload(
            string topText,
            string bottomText,
            RecipeDisplayPresentation recipe)
        {
            TopText = topText ?? string.Empty;
            BottomText = bottomText ?? string.Empty;
            // The recipe is required; top and bottom text default to empty.
            Recipe = recipe
                ?? throw new System.ArgumentNullException(nameof(recipe));
        }

        public string TopText { get; }
        public string BottomText { get; }
        public RecipeDisplayPresentation Recipe { get; }

        public override PactDescriptionTemplateKind TemplateKind =>
            PactDescriptionTemplateKind.DescRecipe;

        public override PactDescriptionPayload DeepCopy()
        {
            return new PactRecipeDescriptionPayload(
                TopText,
                BottomText,
                Recipe.DeepCopy());
        }

        public override void CollectInfoReferences(
            PactInfoReferenceCollector collector)
        {
            if (collector == null)
            {
                return;
            }

            // Collection order is top text, bottom text, ingredients in list order, then the
            // result.
            collector.AddText(TopText);
            collector.AddText(BottomText);
            foreach (RecipeDisplayValuePresentation value in Recipe.Ingredients)
            {
                collector.AddRecipeValue(value);
            }
            collector.AddRecipeValue(Recipe.Result);
        }
    }

    public sealed class PactDescriptionPresentation
    {
        /// <summary>
        /// Private constructor: instances come only from CreateText, CreateRecipe, DeepCopy and
        /// WithFlavourText, and a null payload throws.
        /// </summary>
        private PactDescriptionPresentation(
            string descriptionText,
            string flavourText,
            PactDescriptionPayload payload)
        {
            DescriptionText = descriptionText ?? string.Empty;
            FlavourText = flavourText ?? string.Empty;
            Payload = payload
                ?? throw new System.ArgumentNullException(nameof(payload));
        }

        /// <summary>
        /// The template kind always comes from the payload, so the two cannot disagree.
        /// </summary>
        public PactDescriptionTemplateKind TemplateKind => Payload.TemplateKind;
        public string DescriptionText { get; }
        public string FlavourText { get; }
        public PactDescriptionPayload Payload { get; }

        public static PactDescriptionPresentation CreateText(
            string descriptionText,
            string flavourText)
        {
            // Text presentations reuse the description text as the payload text.
            return new PactDescriptionPresentation(
                descriptionText,
                flavourText,
                new PactTextDescriptionPayload(descriptionText));
        }

        public static PactDescriptionPresentation CreateRecipe(
            string descriptionText,
            string flavourText,
            string topText,
            string bottomText,
            RecipeDisplayPresentation recipe)
        {
            return new PactDescriptionPresentation(
                descriptionText,
                flavourText,
                new PactRecipeDescriptionPayload(
                    topText,
                    bottomText,
                    recipe));
        }

        public PactDescriptionPresentation DeepCopy()
        {
            return new PactDescriptionPresentation(
                DescriptionText,
                FlavourText,
                Payload.DeepCopy());
        }

        public PactDescriptionPresentation WithFlavourText(string flavourText)
        {
            // Replaces only the flavour; the description and a copy of the payload are kept, so a
            // text payload still holds the original description.
            return new PactDescriptionPresentation(
                DescriptionText,
                flavourText,
                Payload.DeepCopy());
        }

        public bool TryGetPayload<TPayload>(out TPayload payload)
            where TPayload : PactDescriptionPayload
        {
            // Typed access to the payload; for example,
            // TryGetPayload<PactRecipeDescriptionPayload> returns false for a text presentation.
            payload = Payload as TPayload;
            return payload != null;
        }

        public System.Collections.Generic.IReadOnlyList<PactInfoReference>
            CollectInfoReferences(
                Pact.MasterData.PactMasterRepository repository)
        {
            // A fresh collector per call gathers references from the description, then the
            // flavour, then the payload.
            PactInfoReferenceCollector collector =
                new PactInfoReferenceCollector(repository);
            collector.AddText(DescriptionText);
            collector.AddText(FlavourText);
            Payload.CollectInfoReferences(collector);
            return collector.ToArray();
        }
    }

    public sealed class RecipeDisplayPresentation
    {
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<
            RecipeDisplayValuePresentation>
            _ingredients;

        public RecipeDisplayPresentation(
            string recipeID,
            Items.Craft.CrafterKind crafterKind,
            System.Collections.Generic.IEnumerable<RecipeDisplayValuePresentation>
                ingredients,
            RecipeDisplayValuePresentation result,
            float requireTime)
        {
            RecipeID = recipeID ?? string.Empty;
            CrafterKind = crafterKind;
            // Each ingredient is deep-copied, null entries are dropped, and a null sequence gives
            // an empty list; for example, [a, null, b] becomes a read-only array of copies of a
            // and b.
            _ingredients = System.Array.AsReadOnly(
                (ingredients ?? System.Linq.Enumerable.Empty<
                    RecipeDisplayValuePresentation>())
                .Select(value => value?.DeepCopy())
                .Where(value => value != null)
                .ToArray());
            // A null result stays null.
            Result = result?.DeepCopy();
            RequireTime = requireTime;
        }

        public string RecipeID { get; }
        public Items.Craft.CrafterKind CrafterKind { get; }
        public System.Collections.Generic.IReadOnlyList<
            RecipeDisplayValuePresentation> Ingredients => _ingredients;
        public RecipeDisplayValuePresentation Result { get; }
        public float RequireTime { get; }

        public static RecipeDisplayPresentation Create(
            Items.Craft.Recipe recipe,
            Items.Craft.CrafterKind crafterKind)
        {
            if (recipe == null)
            {
                throw new System.ArgumentNullException(nameof(recipe));
            }

            // Null recipe ingredients pass through as null, which the constructor turns into an
            // empty list; the crafter kind comes from the caller, not from the recipe.
            return new RecipeDisplayPresentation(
                recipe.RecipeID,
                crafterKind,
                recipe.Ingredients?.Select(
                    RecipeDisplayValuePresentation.Create),
                RecipeDisplayValuePresentation.Create(recipe.Result),
                recipe.RequireTime);
        }

        public static RecipeDisplayPresentation Create(
            Items.Craft.RecipeDefinition definition)
        {
            if (definition == null)
            {
                throw new System.ArgumentNullException(nameof(definition));
            }

            // Here the crafter kind comes from the definition itself.
            return new RecipeDisplayPresentation(
                definition.RecipeID,
                definition.Crafter,
                definition.Ingredients.Select(
                    RecipeDisplayValuePresentation.Create),
                RecipeDisplayValuePresentation.Create(definition.Result),
                definition.RequireTime);
        }

        public RecipeDisplayPresentation DeepCopy()
        {
            // Passing the current values back through the constructor makes it copy every
            // ingredient and the result again.
            return new RecipeDisplayPresentation(
                RecipeID,
                CrafterKind,
                Ingredients,
                Result,
                RequireTime);
        }
    }

    public sealed class RecipeDisplayValuePresentation
    {
        public RecipeDisplayValuePresentation(
            Items.Craft.RecipeValueType type,
            string key,
            int count)
        {
            Type = type;
            Key = key ?? string.Empty;
            Count = count;
        }

        public Items.Craft.RecipeValueType Type { get; }
        public string Key { get; }
        public int Count { get; }

        public static RecipeDisplayValuePresentation Create(
            Items.ValueCountSettings.ValueCount value)
        {
            // Item counts map to Item with their item ID, and tag counts to Tag with their tag ID.
            // Null maps to null, which the constructor later drops from the ingredients. Any other
            // ValueCount subtype throws.
            switch (value)
            {
                case Items.ValueCountSettings.ItemCount itemCount:
                    return new RecipeDisplayValuePresentation(
                        Items.Craft.RecipeValueType.Item,
                        itemCount.ItemID,
                        itemCount.Count);
                case Items.ValueCountSettings.TagCount tagCount:
                    return new RecipeDisplayValuePresentation(
                        Items.Craft.RecipeValueType.Tag,
                        tagCount.TagID,
                        tagCount.Count);
                case null:
                    return null;
                default:
                    throw new System.ArgumentOutOfRangeException(
                        nameof(value),
                        value,
                        "Unknown recipe value type.");
            }
        }

        public static RecipeDisplayValuePresentation Create(
            Items.Craft.RecipeValueDefinition definition)
        {
            return definition == null
                ? null
                : new RecipeDisplayValuePresentation(
                    definition.Type,
                    definition.Key,
                    definition.Count);
        }

        public RecipeDisplayValuePresentation DeepCopy()
        {
            return new RecipeDisplayValuePresentation(Type, Key, Count);
        }
    }
}
