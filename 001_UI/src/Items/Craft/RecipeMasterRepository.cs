/*
 * Loads the recipe master table from a CSV text asset fetched through Addressables and turns each
 * row into an immutable RecipeDefinition. It checks those definitions against the item and tag
 * databases and wraps them in a RecipeMasterRepository for lookup by ID. LoadAsync fixes the
 * order: fetch the asset, run ParseDefinitions (which uses RecipeMasterCsvTable to split lines and
 * map header names to column indexes), run Validate, and only then build the repository, so a
 * repository returned by the loader has passed every check. A malformed cell, a missing reference
 * or a broken placeholder rule throws InvalidOperationException rather than being skipped.
 * CreateRecipes later turns the definitions into runtime Recipe objects holding Item or Tag
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items.Tag;
using UnityEngine;

namespace Items.Craft
{
    /// <summary>
    /// Decides which tag types may not be used as recipe ingredients. ValidateIngredientTagType
    /// consults it for every Tag ingredient, so widening this check rejects more rows at load time.
    /// </summary>
    public static class RecipeIngredientTagPolicy
    {
        public static bool IsForbidden(ItemTag.Type tagType)
        {
            // Only the Fam tag type is forbidden; every other ItemTag.Type returns false.
            return tagType == ItemTag.Type.Fam;
        }
    }

    public static class RecipeMasterCsvLoader
    {
        private const string DefaultAddress = "RecipeDefinition";
        /// <summary>
        /// Number of IngTypeN/IngKeyN/IngCountN column triples read per row (N from 0 to 3).
        /// ParseIngredients loops exactly this many times, and ValidateDefinition rejects any
        /// definition with more ingredients.
        /// </summary>
        private const int MaxIngredientCount = 4;
        /// <summary>
        /// Crafters that must each own exactly one placeholder recipe. The array order is also the
        /// required order of the first CSV rows, which Validate checks by position.
        /// </summary>
        private static readonly CrafterKind[] ConcreteCrafters =
        {
            CrafterKind.Crafter,
            CrafterKind.Summoner,
            CrafterKind.Smelter,
            CrafterKind.Caretaker,
            CrafterKind.Farmer
        };

        /// <summary>
        /// Every column the CSV must declare. RequireHeaders throws on the first missing one before
        /// any row is read; Init must exist as a header even though its cells may be blank.
        /// </summary>
        private static readonly string[] REQUIRED_HEADERS =
        {
            "RecipeID",
            "Crafter",
            "Init",
            "ResultType",
            "ResultKey",
            "ResultCount",
            "IngType0",
            "IngKey0",
            "IngCount0",
            "IngType1",
            "IngKey1",
            "IngCount1",
            "IngType2",
            "IngKey2",
            "IngCount2",
            "IngType3",
            "IngKey3",
            "IngCount3",
            "RequireTime"
        };

        /// <summary>
        /// Overload without cancellation that forwards to the token-taking overload with
        /// CancellationToken.None.
        /// </summary>
        public static UniTask<RecipeMasterRepository> LoadAsync(string address = DefaultAddress)
        {
            return LoadAsync(CancellationToken.None, address);
        }

        public static async UniTask<RecipeMasterRepository> LoadAsync(
            CancellationToken ct,
            string address = DefaultAddress)
        {
            // The token is checked before and after the await; the Addressables load itself is
            // called without it.
            ct.ThrowIfCancellationRequested();
            TextAsset csv = await AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>(address);
            ct.ThrowIfCancellationRequested();
            // A null asset becomes an exception, so callers never receive an empty repository.
            if (csv is null)
            {
                throw new InvalidOperationException("[RecipeMasterCsvLoader] CSV not found: " + address);
            }

            List<RecipeDefinition> definitions = ParseDefinitions(csv.text);
            // Validation runs on the whole list before the repository is built, because the
            // cross-row rules (unique IDs, placeholder count and order) need every row at once.
            Validate(definitions);
            return new RecipeMasterRepository(definitions);
        }

        private static List<RecipeDefinition> ParseDefinitions(string csvText)
        {
            // Cells are read by header name, so the CSV column order does not matter, only the set
            // of headers.
            RecipeMasterCsvTable table = RecipeMasterCsvTable.Parse(csvText, DefaultAddress);
            table.RequireHeaders(REQUIRED_HEADERS);

            List<RecipeDefinition> definitions = new List<RecipeDefinition>();
            foreach (string[] row in table.Rows)
            {
                // RecipeID is read first so the labels passed to later parse calls, such as
                // RecipeDefinition[id].Crafter, name the failing row.
                string recipeID = ReadRequired(table, row, "RecipeID");
                CrafterKind crafter = ParseCrafter(ReadRequired(table, row, "Crafter"), $"RecipeDefinition[{recipeID}].Crafter");
                // Init uses table.Get rather than ReadRequired because a blank cell is allowed and
                // means false.
                bool isInitial = ParseInitial(table.Get(row, "Init"), $"RecipeDefinition[{recipeID}].Init");
                RecipeValueDefinition result = new RecipeValueDefinition(
                    ParseEnum<RecipeValueType>(ReadRequired(table, row, "ResultType"), $"RecipeDefinition[{recipeID}].ResultType"),
                    ReadRequired(table, row, "ResultKey"),
                    ParseInt(ReadRequired(table, row, "ResultCount"), $"RecipeDefinition[{recipeID}].ResultCount"));
                List<RecipeValueDefinition> ingredients = ParseIngredients(table, row, recipeID);
                float requireTime = ParseFloat(ReadRequired(table, row, "RequireTime"), $"RecipeDefinition[{recipeID}].RequireTime");

                definitions.Add(new RecipeDefinition(recipeID, crafter, isInitial, result, ingredients, requireTime));
            }

            return definitions;
        }

        /// <summary>
        /// Reads up to four ingredient slots. A slot counts as empty only when its type, key and
        /// count are all blank, and once an empty slot has been seen, any later filled slot throws,
        /// so ingredients must be packed from slot 0. Example: slots 0 and 1 filled, slot 2 empty
        /// and slot 3 filled throws at IngType3; slot 0 filled with slots 1 to 3 empty yields one
        /// ingredient.
        /// </summary>
        private static List<RecipeValueDefinition> ParseIngredients(RecipeMasterCsvTable table, string[] row, string recipeID)
        {
            List<RecipeValueDefinition> ingredients = new List<RecipeValueDefinition>(MaxIngredientCount);
            bool foundEmptySlot = false;
            for (int i = 0; i < MaxIngredientCount; i++)
            {
                string type = table.Get(row, $"IngType{i}");
                string key = table.Get(row, $"IngKey{i}");
                string count = table.Get(row, $"IngCount{i}");
                bool slotIsEmpty = string.IsNullOrWhiteSpace(type)
                    && string.IsNullOrWhiteSpace(key)
                    && string.IsNullOrWhiteSpace(count);
                if (slotIsEmpty)
                {
                    foundEmptySlot = true;
                    continue;
                }

                if (foundEmptySlot)
                {
                    throw new InvalidOperationException($"RecipeDefinition[{recipeID}] ingredient slots must be contiguous: IngType{i}");
                }

                // A partly filled slot, such as type and key set with a blank count, is rejected
                // instead of taking a default count.
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(count))
                {
                    throw new InvalidOperationException($"RecipeDefinition[{recipeID}] ingredient {i} must set Type, Key, and Count together.");
                }

                ingredients.Add(new RecipeValueDefinition(
                    ParseEnum<RecipeValueType>(type, $"RecipeDefinition[{recipeID}].IngType{i}"),
                    key,
                    ParseInt(count, $"RecipeDefinition[{recipeID}].IngCount{i}")));
            }

            return ingredients;
        }

        /// <summary>
        /// Runs the checks in this order: at least one row; unique RecipeIDs by case-sensitive
        /// ordinal comparison; each row through ValidateDefinition; exactly one placeholder per
        /// concrete crafter; and finally the first five rows being those placeholders in
        /// ConcreteCrafters order.
        /// </summary>
        private static void Validate(IReadOnlyList<RecipeDefinition> definitions)
        {
            if (definitions.Count <= 0)
            {
                throw new InvalidOperationException("RecipeDefinition has no recipes.");
            }

            // Collects every duplicated ID so the error lists them together, joined by commas,
            // rather than stopping at the first.
            string[] duplicateRecipeIds = definitions
                .GroupBy(definition => definition.RecipeID, StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToArray();
            if (duplicateRecipeIds.Length > 0)
            {
                throw new InvalidOperationException("RecipeDefinition RecipeID duplicated: " + string.Join(", ", duplicateRecipeIds));
            }

            foreach (RecipeDefinition definition in definitions)
            {
                ValidateDefinition(definition);
            }

            foreach (CrafterKind crafter in ConcreteCrafters)
            {
                // A placeholder is any row whose result key is "None". Each crafter must have
                // exactly one, so both zero and two throw and report the count found.
                int noneCount = definitions.Count(definition => definition.Crafter == crafter && IsPlaceholderDefinition(definition));
                if (noneCount != 1)
                {
                    throw new InvalidOperationException($"RecipeDefinition must have exactly one initial NoneTag recipe for {crafter}: {noneCount}");
                }
            }

            // Positional check: definitions[i] must be the placeholder for ConcreteCrafters[i], so
            // the CSV has to begin with CrafterNoneTag, SummonerNoneTag, SmelterNoneTag,
            // CaretakerNoneTag and FarmerNoneTag in that order. A table with fewer than five rows
            // cannot reach this loop, because the per-crafter count above has already thrown.
            for (int i = 0; i < ConcreteCrafters.Length; i++)
            {
                CrafterKind expectedCrafter = ConcreteCrafters[i];
                string expectedRecipeID = $"{expectedCrafter}NoneTag";
                RecipeDefinition actualDefinition = definitions[i];
                if (!string.Equals(actualDefinition.RecipeID, expectedRecipeID, StringComparison.Ordinal) ||
                    actualDefinition.Crafter != expectedCrafter ||
                    !IsPlaceholderDefinition(actualDefinition))
                {
                    throw new InvalidOperationException(
                        $"RecipeDefinition first {ConcreteCrafters.Length} recipes must be the Crafter NoneTag recipes in CrafterKind order; " +
                        $"index {i} must be {expectedRecipeID} for {expectedCrafter}.");
                }
            }
        }

        /// <summary>
        /// Checks a single row. Placeholder rows get the stricter shape checks in
        /// ValidateNoneRecipe and may have zero counts and zero time; all other rows need positive
        /// counts and a positive RequireTime.
        /// </summary>
        private static void ValidateDefinition(RecipeDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(definition.RecipeID))
            {
                throw new InvalidOperationException("RecipeDefinition RecipeID is empty.");
            }

            if (!IsConcreteCrafter(definition.Crafter))
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] Crafter must be a concrete CrafterKind: {definition.Crafter}");
            }

            if (definition.Ingredients.Count > MaxIngredientCount)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] has more than {MaxIngredientCount} ingredients.");
            }

            bool isPlaceholderRecipe = IsPlaceholderDefinition(definition);
            if (isPlaceholderRecipe)
            {
                ValidateNoneRecipe(definition);
            }

            ValidateValue(definition.Result, definition.RecipeID, "Result", isPlaceholderRecipe);
            // Ingredients are unique by the (Type, Key) pair, so one key may appear once as an
            // Item and once as a Tag, but not twice with the same type.
            HashSet<(RecipeValueType Type, string Key)> ingredientKeys = new HashSet<(RecipeValueType Type, string Key)>();
            for (int i = 0; i < definition.Ingredients.Count; i++)
            {
                RecipeValueDefinition ingredient = definition.Ingredients[i];
                ValidateValue(ingredient, definition.RecipeID, $"Ingredient{i}", isPlaceholderRecipe);
                ValidateIngredientTagType(ingredient, definition.RecipeID, i);
                if (!ingredientKeys.Add((ingredient.Type, ingredient.Key)))
                {
                    throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] ingredient duplicated: {ingredient.Type}, {ingredient.Key}");
                }
            }

            // Only non-placeholder rows need a positive time; NaN and infinity were already
            // excluded by ParseFloat.
            if (!isPlaceholderRecipe && definition.RequireTime <= 0f)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] RequireTime must be positive: {definition.RequireTime.ToString(CultureInfo.InvariantCulture)}");
            }
        }

        /// <summary>
        /// Enforces the fixed placeholder shape: the ID "&lt;Crafter&gt;NoneTag", marked initial,
        /// result Item/None/0, RequireTime 0, and exactly one ingredient of Tag/None/0.
        /// </summary>
        private static void ValidateNoneRecipe(RecipeDefinition definition)
        {
            string expectedRecipeID = $"{definition.Crafter}NoneTag";
            if (!string.Equals(definition.RecipeID, expectedRecipeID, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] NoneTag RecipeID must be {expectedRecipeID}.");
            }

            if (!definition.IsInitial)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] NoneTag recipe must be initial.");
            }

            if (definition.Result == null ||
                definition.Result.Type != RecipeValueType.Item ||
                definition.Result.Key != "None" ||
                definition.Result.Count != 0)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] Result must be Item/None/0.");
            }

            if (definition.RequireTime != 0f)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] RequireTime must be 0.");
            }

            if (definition.Ingredients.Count != 1)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] must have exactly one cancel ingredient.");
            }

            RecipeValueDefinition ingredient = definition.Ingredients[0];
            bool validIngredient = ingredient != null &&
                ingredient.Type == RecipeValueType.Tag &&
                ingredient.Key == "None" &&
                ingredient.Count == 0;
            if (!validIngredient)
            {
                throw new InvalidOperationException($"RecipeDefinition[{definition.RecipeID}] ingredient must be Tag/None/0.");
            }
        }

        /// <summary>
        /// A row is a placeholder purely because its result key is "None". The null-conditional
        /// operators make a null definition or a null result count as not a placeholder.
        /// </summary>
        private static bool IsPlaceholderDefinition(RecipeDefinition definition)
        {
            return definition?.Result?.Key == "None";
        }

        /// <summary>
        /// Lists the same kinds as ConcreteCrafters. The two must be kept in step, because
        /// ParseCrafter and ValidateDefinition accept only crafters that pass here.
        /// </summary>
        private static bool IsConcreteCrafter(CrafterKind crafter)
        {
            return crafter == CrafterKind.Crafter
                || crafter == CrafterKind.Summoner
                || crafter == CrafterKind.Smelter
                || crafter == CrafterKind.Caretaker
                || crafter == CrafterKind.Farmer;
        }

        /// <summary>
        /// canBeZero relaxes only the zero case: negative counts always throw, and zero passes only
        /// for placeholder rows. The key must also exist in ItemDB or TagDB according to the value
        /// type; any other type fails as not found.
        /// </summary>
        private static void ValidateValue(RecipeValueDefinition value, string recipeID, string label, bool canBeZero)
        {
            if (value == null)
            {
                throw new InvalidOperationException($"RecipeDefinition[{recipeID}] {label} is missing.");
            }

            if (string.IsNullOrWhiteSpace(value.Key))
            {
                throw new InvalidOperationException($"RecipeDefinition[{recipeID}] {label} Key is empty.");
            }

            if (value.Count < 0 || (!canBeZero && value.Count <= 0))
            {
                throw new InvalidOperationException($"RecipeDefinition[{recipeID}] {label} Count must be positive: {value.Count}");
            }

            // Item keys are looked up among ItemDB IDs and Tag keys among TagDB IDs.
            bool found = value.Type switch
            {
                RecipeValueType.Item => ItemDB.GetAllID().Contains(value.Key),
                RecipeValueType.Tag => TagDB.GetAllID().Contains(value.Key),
                _ => false,
            };
            if (!found)
            {
                throw new InvalidOperationException($"RecipeDefinition[{recipeID}] {label} {value.Type} is not found: {value.Key}");
            }
        }

        /// <summary>
        /// Only Tag ingredients are checked. A null tag is passed over here, because ValidateValue
        /// has just checked the key against TagDB.
        /// </summary>
        private static void ValidateIngredientTagType(
            RecipeValueDefinition ingredient,
            string recipeID,
            int ingredientIndex)
        {
            if (ingredient.Type != RecipeValueType.Tag)
            {
                return;
            }

            ItemTag tag = TagDB.GetTagByID(ingredient.Key);
            if (tag == null ||
                !RecipeIngredientTagPolicy.IsForbidden(tag.GetTagType()))
            {
                return;
            }

            throw new InvalidOperationException(
                $"RecipeDefinition[{recipeID}].Ingredient{ingredientIndex} cannot use Fam Tag as an ingredient: " +
                ingredient.Key + ". Use the mapped SummonCatalyst Item instead.");
        }

        /// <summary>
        /// Returns the trimmed cell text. A blank or whitespace-only cell, or a header absent from
        /// the table, throws with the column name.
        /// </summary>
        private static string ReadRequired(RecipeMasterCsvTable table, string[] row, string header)
        {
            string value = table.Get(row, header);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            throw new InvalidOperationException("RecipeDefinition required cell is empty: " + header);
        }

        /// <summary>
        /// Accepts only declared member names, case-sensitively. Numeric text is rejected up front
        /// because Enum.TryParse would otherwise accept a number such as "2". Enum.IsDefined then
        /// rejects any parsed value that is not a declared member.
        /// </summary>
        private static T ParseEnum<T>(string value, string label) where T : struct
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                throw new InvalidOperationException($"{label} must be an enum name, not a numeric value: {value}");
            }

            if (Enum.TryParse(value, false, out T parsed) && Enum.IsDefined(typeof(T), parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} enum parse failed: {value}");
        }

        private static CrafterKind ParseCrafter(string value, string label)
        {
            CrafterKind crafter = ParseEnum<CrafterKind>(value, label);
            if (!IsConcreteCrafter(crafter))
            {
                throw new InvalidOperationException($"{label} must be a concrete CrafterKind: {value}");
            }

            return crafter;
        }

        /// <summary>
        /// A blank cell means false and a lowercase "x" means true; anything else, including "X" or
        /// "true", throws.
        /// </summary>
        private static bool ParseInitial(string value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(value, "x", StringComparison.Ordinal))
            {
                return true;
            }

            throw new InvalidOperationException($"{label} must be empty or x: {value}");
        }

        /// <summary>
        /// Uses invariant culture with NumberStyles.Integer: a leading sign and surrounding
        /// whitespace are accepted, but thousands separators and decimals are not, so "1,000" or
        /// "2.5" throw.
        /// </summary>
        private static int ParseInt(string value, string label)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} int parse failed: {value}");
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on every locale. NaN and infinity are
        /// rejected even though float.TryParse can produce them.
        /// </summary>
        private static float ParseFloat(string value, string label)
        {
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) &&
                !float.IsNaN(parsed) && !float.IsInfinity(parsed))
            {
                return parsed;
            }

            throw new InvalidOperationException($"{label} float parse failed: {value}");
        }
    }

    /// <summary>
    /// Small CSV reader: the first line holds the headers, every later non-blank line becomes a row
    /// of raw string cells, and Get fetches a cell by header name.
    /// </summary>
    internal sealed class RecipeMasterCsvTable
    {
        private readonly string _tableName;
        private readonly Dictionary<string, int> _headerIndexes;
        private readonly List<string[]> _rows;

        private RecipeMasterCsvTable(string tableName, Dictionary<string, int> headerIndexes, List<string[]> rows)
        {
            _tableName = tableName;
            _headerIndexes = headerIndexes;
            _rows = rows;
        }

        public IReadOnlyList<string[]> Rows => _rows;

        public static RecipeMasterCsvTable Parse(string csvText, string tableName)
        {
            if (string.IsNullOrWhiteSpace(csvText))
            {
                throw new InvalidOperationException(tableName + ": CSV is empty.");
            }

            // Lines are split on newlines before quotes are handled, so a quoted cell cannot span
            // lines; trailing \r is trimmed so that CRLF files parse.
            string[] lines = csvText.Split('\n');
            List<string> headers = SplitCsvLine(lines[0].TrimEnd('\r'));
            Dictionary<string, int> headerIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < headers.Count; i++)
            {
                // Header names are trimmed and blank headers are skipped, which leaves an unnamed
                // column unreachable; a repeated name throws.
                string header = headers[i].Trim();
                if (!string.IsNullOrEmpty(header) && !headerIndexes.TryAdd(header, i))
                {
                    throw new InvalidOperationException(tableName + ": header is duplicated: " + header);
                }
            }

            List<string[]> rows = new List<string[]>();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                // Blank lines, such as the one after a trailing newline at the end of the file,
                // are dropped rather than becoming empty rows.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                rows.Add(SplitCsvLine(line).ToArray());
            }

            return new RecipeMasterCsvTable(tableName, headerIndexes, rows);
        }

        public void RequireHeaders(params string[] headers)
        {
            foreach (string header in headers)
            {
                if (!_headerIndexes.ContainsKey(header))
                {
                    throw new InvalidOperationException(_tableName + ": required header is missing: " + header);
                }
            }
        }

        /// <summary>
        /// Returns string.Empty for an unknown header and for a short row whose index lies past its
        /// end, so callers treat missing and blank cells alike; otherwise it returns the trimmed
        /// cell.
        /// </summary>
        public string Get(string[] row, string header)
        {
            if (!_headerIndexes.TryGetValue(header, out int index))
            {
                return string.Empty;
            }

            if (index < 0 || index >= row.Length)
            {
                return string.Empty;
            }

            return row[index].Trim();
        }

        /// <summary>
        /// Splits on commas outside double quotes; inside quotes, a doubled quote becomes one
        /// literal quote. Example: a,"b,""c""",d yields a, then b,"c", then d. A quote toggles
        /// quoted mode wherever it appears in a cell, and a quote still open at the end of the line
        /// throws.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            List<string> values = new List<string>();
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                        continue;
                    }

                    inQuotes = !inQuotes;
                    continue;
                }

                if (ch == ',' && !inQuotes)
                {
                    values.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(ch);
            }

            if (inQuotes)
            {
                throw new InvalidOperationException("RecipeDefinition: CSV contains an unterminated quoted cell.");
            }

            // The last cell is added after the loop, so a line ending in a comma yields a trailing
            // empty cell.
            values.Add(current.ToString());
            return values;
        }
    }

    /// <summary>
    /// Immutable Type/Key/Count triple used for both results and ingredients.
    /// </summary>
    public sealed class RecipeValueDefinition
    {
        public RecipeValueDefinition(RecipeValueType type, string key, int count)
        {
            Type = type;
            Key = key;
            Count = count;
        }

        public RecipeValueType Type { get; }

        public string Key { get; }

        public int Count { get; }
    }

    /// <summary>
    /// Immutable parsed row. The constructor copies the ingredients into a read-only array, and a
    /// null sequence becomes an empty list.
    /// </summary>
    public sealed class RecipeDefinition
    {
        public RecipeDefinition(
            string recipeID,
            CrafterKind crafter,
            bool isInitial,
            RecipeValueDefinition result,
            IEnumerable<RecipeValueDefinition> ingredients,
            float requireTime)
        {
            RecipeID = recipeID;
            Crafter = crafter;
            IsInitial = isInitial;
            Result = result;
            _ingredients = Array.AsReadOnly((ingredients ?? Enumerable.Empty<RecipeValueDefinition>()).ToArray());
            RequireTime = requireTime;
        }

        public string RecipeID { get; }

        public CrafterKind Crafter { get; }

        public bool IsInitial { get; }

        public RecipeValueDefinition Result { get; }

        public IReadOnlyList<RecipeValueDefinition> Ingredients => _ingredients;

        public float RequireTime { get; }

        private readonly System.Collections.ObjectModel.ReadOnlyCollection<RecipeValueDefinition> _ingredients;
    }

    /// <summary>
    /// Holds the definitions in input order plus an index by ordinal RecipeID. ToDictionary throws
    /// on duplicate IDs, which the loader's Validate rules out before construction.
    /// </summary>
    public sealed class RecipeMasterRepository
    {
        public RecipeMasterRepository(IEnumerable<RecipeDefinition> definitions)
        {
            if (definitions == null)
            {
                throw new ArgumentNullException(nameof(definitions));
            }

            RecipeDefinition[] definitionArray = definitions.ToArray();
            _definitions = Array.AsReadOnly(definitionArray);
            _definitionsByRecipeID = definitionArray.ToDictionary(
                definition => definition.RecipeID,
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the read-only view in CSV order, so for a loader-built repository the first five
        /// entries are the crafter placeholders.
        /// </summary>
        public IReadOnlyList<RecipeDefinition> GetAll()
        {
            return _definitions;
        }

        /// <summary>
        /// A null or blank ID returns false before the dictionary is touched, since a null key
        /// would make TryGetValue throw.
        /// </summary>
        public bool TryGetDefinition(string recipeID, out RecipeDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(recipeID))
            {
                definition = null;
                return false;
            }

            return _definitionsByRecipeID.TryGetValue(recipeID, out definition);
        }

        /// <summary>
        /// Throwing counterpart of TryGetDefinition: ArgumentException for a blank ID and
        /// KeyNotFoundException for an unknown one.
        /// </summary>
        public RecipeDefinition GetRequiredDefinition(string recipeID)
        {
            if (string.IsNullOrWhiteSpace(recipeID))
            {
                throw new ArgumentException("RecipeID is required.", nameof(recipeID));
            }

            if (_definitionsByRecipeID.TryGetValue(recipeID, out RecipeDefinition definition))
            {
                return definition;
            }

            throw new KeyNotFoundException("RecipeDefinition is not found: " + recipeID);
        }

        /// <summary>
        /// Each call builds new Recipe and count objects keyed by RecipeID, so a caller that
        /// changes the returned recipes affects no other call's result.
        /// </summary>
        public Dictionary<string, Recipe> CreateRecipes()
        {
            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>(_definitions.Count, StringComparer.Ordinal);
            foreach (RecipeDefinition definition in _definitions)
            {
                List<Items.ValueCountSettings.ValueCount> ingredients = definition.Ingredients.Select(CreateValueCount).ToList();
                recipes.Add(definition.RecipeID, new Recipe(definition.RecipeID, CreateValueCount(definition.Result), ingredients, definition.RequireTime));
            }

            return recipes;
        }

        /// <summary>
        /// Maps Item to ItemCount and Tag to TagCount. Any other type throws, which loaded data
        /// cannot reach because ValidateValue rejects types other than Item and Tag.
        /// </summary>
        private static Items.ValueCountSettings.ValueCount CreateValueCount(RecipeValueDefinition definition)
        {
            return definition.Type switch
            {
                RecipeValueType.Item => new Items.ValueCountSettings.ItemCount(definition.Key, definition.Count),
                RecipeValueType.Tag => new Items.ValueCountSettings.TagCount(definition.Key, definition.Count),
                _ => throw new ArgumentOutOfRangeException(nameof(definition.Type), definition.Type, "Unknown recipe value type."),
            };
        }

        private readonly System.Collections.ObjectModel.ReadOnlyCollection<RecipeDefinition> _definitions;
        private readonly Dictionary<string, RecipeDefinition> _definitionsByRecipeID;
    }
}
