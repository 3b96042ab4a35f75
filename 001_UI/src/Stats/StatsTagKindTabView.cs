/*
 * Rebuilds a row of tag-kind tabs by cloning a hidden template into a group, one clone per tag ID,
 * so that a selection can later be shown by tag. _tabs and _tagIDs are filled together and cleared
 * together, so index i in one list matches index i in the other.
 */
using System;
using System.Collections.Generic;
using Items.Tag;
using UI.Interaction;
using UnityEngine;
using Utility.StringFormatter;

namespace Stats
{
    /// <summary>
    /// Tag-kind selector. TabTemplate and TabGroup are intentional serialized
    /// prefab slots used as a cloning owner.
    /// </summary>
    public sealed class StatsTagKindTabView : MonoBehaviour
    {
        [SerializeField] private RectTransform _tabGroup;
        [SerializeField] private StatsTagKindTabButtonView _tabTemplate;
        readonly List<StatsTagKindTabButtonView> _tabs = new();
        readonly List<string> _tagIDs = new();

        public void Initialize(UIInputOwner owner, IReadOnlyList<string> tagIDs, Action<string> onSelected)
        {
            // Old tabs are cleared even when references are missing, so a failed rebuild leaves no
            // tabs.
            ClearTabs();
            if (!_tabGroup || !_tabTemplate)
            {
                Debug.LogError($"{nameof(StatsTagKindTabView)} requires serialized TabGroup and TabTemplate references.");
                return;
            }
            // The template itself is hidden so only the clones show; each clone activates itself
            // in Initialize.
            _tabTemplate.gameObject.SetActive(false);
            foreach (var tagID in tagIDs)
            {
                var tab = UIInputFactory.Create(owner, _tabTemplate, _tabGroup, instance => instance.Initialize(
                    tagID,
                    TagParamGetter.GetSprite(tagID),
                    GetTagNameWithoutSprite(tagID),
                    onSelected));
                _tabs.Add(tab);
                _tagIDs.Add(tagID);
            }
        }

        public void SetSelected(string selectedTagID)
        {
            for (var i = 0; i < _tabs.Count; i++)
                _tabs[i].SetSelected(string.Equals(_tagIDs[i], selectedTagID, StringComparison.Ordinal));
        }

        void ClearTabs()
        {
            foreach (var tab in _tabs)
            {
                if (!tab) continue;
                // Hidden at once because Destroy only takes effect at the end of the frame.
                tab.gameObject.SetActive(false);
                Destroy(tab.gameObject);
            }
            _tabs.Clear();
            _tagIDs.Clear();
        }

        static string GetTagNameWithoutSprite(string tagID)
        {
            try
            {
                var tagName = TagParamGetter.GetName(tagID);
                var hasSprite = Items.Tag.RecordableTags.TAG_SPRITE.TryGetValue(tagID, out var spriteTag);
                // The tag's sprite markup is cut from the name and the remaining rich-text tags
                // are removed; a missing key or a null lookup makes the method fall back to the
                // raw tag ID.
                var replacedName = hasSprite ? tagName.Replace(spriteTag, string.Empty) : tagName;
                return RichTextTagAdder.RemoveRichTextTag(replacedName);
            }
            catch (Exception ex) when (ex is KeyNotFoundException || ex is NullReferenceException)
            {
                return tagID;
            }
        }
    }
}
