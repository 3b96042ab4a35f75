/*
 * Looks up localized strings from a per-table dictionary array handed over by Initialize and
 * indexed by the integer value of StringTableType, and builds keys for patrons, fams, tags and
 * difficulties from string patterns. Most getters go through GetLocalizedTextInternal, which
 * returns fixed marker strings when uninitialized or on a missing key; only the adventure-title
 * getter uses the variant that falls back to the key itself. Many results then pass through
 * TableLinkReplacer or the rich-text adders, which add links, underline and the orange link color
 * after lookup.
 */
using System.Collections.Generic;
using System.Text;
using BaseSystem;
using Utility.ZALRALIAApp;

namespace Utility.Localization
{
	public static class LocalizedTextGetter
	{
		private static bool _isInitialized = false;
		/// <summary>
		/// Holds the array passed to Initialize by reference, so later changes to those
		/// dictionaries show up in lookups.
		/// </summary>
		private static Dictionary<string, string>[] _tableCache = null;

        /// <summary>
        /// Only the first call takes effect; a second call is ignored until Uninitialize clears the
        /// cache.
        /// </summary>
        public static void Initialize(Dictionary<string, string>[] tableCache)
        {
            if (_isInitialized) return;

            _tableCache = tableCache;

            _isInitialized = true;
        }
        public static void Uninitialize()
        {
            if (!_isInitialized) return;

            _tableCache = null;

            _isInitialized = false;
        }

        public static string GetLocalizedText(LocalizationInitializer.StringTableType table, string key)
        {
            return GetLocalizedTextInternal(table, key);
        }
        /// <summary>
        /// Adventure title keys carry a leading asterisk: "Intro" becomes "*Intro", while a key
        /// already starting with '*' or an empty or null key is passed unchanged.
        /// </summary>
        public static string GetAdvTitleData(string inKey)
        {
            var advTitleKey = string.IsNullOrEmpty(inKey) || inKey[0] == '*'
                ? inKey
                : new StringBuilder().Append("*").Append(inKey).ToString();
            return GetLocalizedTextOrKeyInternal(LocalizationInitializer.StringTableType.AdvTitle, advTitleKey);
        }
        
        /// <summary>
        /// Returns "Not initialized" before Initialize and "GetTableFailed" on a missing key, so a
        /// miss still yields visible text to decorate instead of null.
        /// </summary>
        private static string GetLocalizedTextInternal(LocalizationInitializer.StringTableType table, string key)
        {
            if (!_isInitialized)
                return "Not initialized";

            if (_tableCache[(int)table].TryGetValue(key, out var value))
                return value;

            return "GetTableFailed";
        }
        /// <summary>
        /// Each failure path, whether uninitialized state, a table index outside the array, a null
        /// table or an empty key, returns the key itself, so a missing title shows its key.
        /// </summary>
        private static string GetLocalizedTextOrKeyInternal(LocalizationInitializer.StringTableType table, string key)
        {
            if (!_isInitialized)
                return key;

            var tableIndex = (int)table;
            if (_tableCache == null ||
                tableIndex < 0 ||
                tableIndex >= _tableCache.Length)
                return key;

            var tableCache = _tableCache[tableIndex];
            if (tableCache != null &&
                !string.IsNullOrEmpty(key) &&
                tableCache.TryGetValue(key, out var value))
                return value;

            return key;
        }
        
        public static string GetMessageData(string inKey)
        {
            return GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Message, inKey);
        }
        public static string GetSpecialMissionData(string inKey)
        {
            return GetSpecialMissionData(inKey, pactLinkDecorationPredicate: null);
        }
        /// <summary>
        /// The raw text, or the failure marker, goes through ReplaceAllLinks with the predicate
        /// forwarded to decide pact link decoration; the one-argument overload passes null.
        /// </summary>
        public static string GetSpecialMissionData(string inKey, System.Func<string, bool> pactLinkDecorationPredicate)
        {
            var raw = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.SpecialMission, inKey);
            return StringFormatter.TableLinkReplacer.ReplaceAllLinks(raw, pactLinkDecorationPredicate: pactLinkDecorationPredicate);
        }
        public static string GetTaxData(string inKey)
        {
            var raw = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Tax, inKey);
            return StringFormatter.TableLinkReplacer.ReplaceAllLinks(raw);
        }
        /// <summary>
        /// Each adder wraps the previous result, so the link, keyed by the item ID, encloses the
        /// orange, underlined name.
        /// </summary>
        public static string GetItemData(string itemID)
        {
            var name = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Item, itemID);
            name = StringFormatter.RichTextTagAdder.AddUnderLine(name);
            name = StringFormatter.RichTextTagAdder.AddColor(name, ZALRALIAColors.ORANGE_COLOR);
            name = StringFormatter.RichTextTagAdder.AddLink(name, itemID);
            return name;
        }
        public static string GetPactData(string inKey)
        {
            return GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Pact, inKey);
        }
        public static string GetPerkData(string inKey)
        {
            var raw = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Perk, inKey);
            return StringFormatter.TableLinkReplacer.ReplaceAllLinks(raw);
        }
        public static string GetCharacterData(string inKey)
        {
            return GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Character, inKey);
        }
        /// <summary>
        /// Builds the same "F&lt;number&gt;Name" key as GetFamName; a fam type whose value is 2
        /// reads "F2Name" from the Character table.
        /// </summary>
        public static string GetCharacterData(Fams.EditIfFamAdd.FamType inKey)
        {
            var key = new StringBuilder().Append("F").Append((int)inKey).Append("Name").ToString();
            return GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Character, key);
        }
        public static string GetCharacterData(Items.Craft.CrafterKind inKey)
        {
            return GetCharacterData(Fams.FamTypes.GetFamTypeFromCrafterKind(inKey));
        }
        public static string GetTutorialData(string inKey)
        {
            return GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Tutorial, inKey);
        }

        public static string GetPatronName(Patron patron)
        {
            return GetPatronName((int)patron);
        }
        public static string GetPatronCorp(Patron patron)
        {
            var key = new StringBuilder().Append("P").Append((int)patron).Append("Corp").ToString();
            return GetCharacterData(key);
        }
        public static string GetPatronTitle(Patron patron)
        {
            var key = new StringBuilder().Append("P").Append((int)patron).Append("Title").ToString();
            return GetCharacterData(key);
        }
        public static string GetFamName(Fams.EditIfFamAdd.FamType famType)
        {
            var key = new StringBuilder().Append("F").Append((int)famType).Append("Name").ToString();
            return GetCharacterData(key);
        }
        /// <summary>
        /// Patron keys follow "P&lt;number&gt;&lt;suffix&gt;" in the Character table; a patron
        /// whose value is 3 reads "P3Name", and the Corp, Title and Strategy getters build
        /// "P3Corp", "P3Title" and "P3Strategy" the same way.
        /// </summary>
        public static string GetPatronName(int patronID)
        {
            var key = new StringBuilder().Append("P").Append(patronID).Append("Name").ToString();
            return GetCharacterData(key);
        }
        public static string GetPatronStrategy(int patronID)
        {
            var key = new StringBuilder().Append("P").Append(patronID).Append("Strategy").ToString();
            return GetCharacterData(key);
        }
        
        /// <summary>
        /// Gets (1)tag name and (2)build structure link
        /// </summary>
		public static string GetTagData(string tagID)
		{
			// A missing name still returns the failure marker, which is then decorated like any
			// other name.
			var tagName = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.Tag, tagID);

			// The tag sprite table is tried first and the currency sprite strings only on a miss,
			// because || stops at the first hit; both write the same out variable.
			if (
				Items.Tag.RecordableTags.TAG_SPRITE.TryGetValue(tagID, out var tagSprite) ||
				Unlocks.CurrencyParams.TryGetSpriteString(tagID, out tagSprite))
				tagName = tagSprite + tagName;

			tagName = StringFormatter.RichTextTagAdder.AddUnderLine(tagName);
			tagName = StringFormatter.RichTextTagAdder.AddColor(tagName, ZALRALIAColors.ORANGE_COLOR);
			return StringFormatter.RichTextTagAdder.AddLink(tagName, tagID);
		}

		/// <summary>
		/// The portal prefix is read from the same table under the "Portal" key and joined as
		/// "prefix : name" before link replacement, so links in either part are replaced.
		/// </summary>
		public static string GetMapObjectData(string inKey, bool addPortalPrefix = false)
		{
			var result = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.MapObject, inKey);
			if (addPortalPrefix)
			{
				var prefix = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.MapObject, "Portal");
				result = $"{prefix} : {result}";
			}
			return StringFormatter.TableLinkReplacer.ReplaceAllLinks(result);
		}
		/// <summary>
		/// A one-argument call binds here rather than to the overload with a default parameter, and
		/// gives the same text as passing false there.
		/// </summary>
		public static string GetMapObjectData(string inKey)
		{
			var raw = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.MapObject, inKey);
			return StringFormatter.TableLinkReplacer.ReplaceAllLinks(raw);
		}

		public static string GetDeliveryBoxDisplayName()
		{
			return GetMapObjectData("DeliveryBox", true);
		}

		/// <summary>
		/// The enum name serves as both the MapObject key and the link ID; with hasHoverLink false
		/// the plain name is returned without underline, color or link.
		/// </summary>
		public static string GetHarvestableData(Harvestable.HarvestableType harvestableType, bool hasHoverLink = true)
		{
			var harvestableName = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.MapObject, harvestableType.ToString());

			if (!hasHoverLink)
				return harvestableName;

			harvestableName = StringFormatter.RichTextTagAdder.AddUnderLine(harvestableName);
			harvestableName = StringFormatter.RichTextTagAdder.AddColor(harvestableName, ZALRALIAColors.ORANGE_COLOR);
			return StringFormatter.RichTextTagAdder.AddLink(harvestableName, harvestableType.ToString());
		}

		/// <summary>
		/// Appends "Sprite" to the tag ID and runs the full tag path on that key, so the sprite
		/// lookup and the link ID also use the suffixed key.
		/// </summary>
		public static string GetTagNameSpriteData(string tagID)
		{
			var key = new StringBuilder().Append(tagID).Append("Sprite").ToString();
			return GetTagData(key);
		}
		/// <summary>
		/// Reads the "Desc" + tag ID entry, fills parameters only when a replacement definition
		/// exists for that tag and mode, then swaps any &lt;delivery_box_name&gt; placeholder for
		/// the portal-prefixed delivery box name.
		/// </summary>
		public static string GetTagDescData(string tagID, Items.Tag.TagDescriptionValueMode valueMode)
		{
			var key = new StringBuilder().Append("Desc").Append(tagID).ToString();
			var desc = GetLocalizedTextInternal(LocalizationInitializer.StringTableType.TagDesc, key);

			if (Items.Tag.TagDescReplaceDefinition.TryGet(tagID, valueMode, out var replaceKeys, out var replaceValues))
				desc = StringFormatter.ParamReplacer.ReplaceParam(desc, replaceKeys, replaceValues);

			if (desc.Contains("<delivery_box_name>"))
				desc = desc.Replace("<delivery_box_name>", GetDeliveryBoxDisplayName());

			return desc;
		}
		
		public static string GetDifficultyName(GameState.Difficulty toSetDifficulty)
		{
			string Name(string key)
			{
				var label = GetMessageData(key);
				if (key == "DifficultyH") return label;
				return new StringBuilder().Append((int)toSetDifficulty + 1).Append(". ").Append(label).ToString();
			}

			string GetTieredDifficultyName(GameState.Difficulty difficulty, string baseNameKey)
			{
				// Takes only the digits at the end of the enum name, so "Hell2" yields "2"; a name
				// without trailing digits gets the undefined label.
				var defName = System.Text.RegularExpressions.Regex
					.Match(difficulty.ToString(), $@"\d+$");

				if (!defName.Success)
					return GetMessageData("DifficultyUndefined");

				var name = GetMessageData(baseNameKey) + defName.Value;
				return name;
			}

			// Dispatch is by integer value. Below 0 is undefined. 0 to 9 reads a two-digit key, so
			// 3 gives "DifficultyN03", shown as "4. " plus its label. 10 to 20, and 21 upward,
			// append the trailing digits of the enum name to the DifficultyH or DifficultyInferno
			// label.
			string label =
				(int)toSetDifficulty switch
				{
					< 0 => GetMessageData("DifficultyUndefined"),

					< 10 => Name((new StringBuilder().Append("DifficultyN").AppendFormat("{0:00}", ((int)toSetDifficulty)).ToString())),

					< 21 => GetTieredDifficultyName(toSetDifficulty, "DifficultyH"),

					_ => GetTieredDifficultyName(toSetDifficulty, "DifficultyInferno")
				};

			return label;
		}
	}
}
