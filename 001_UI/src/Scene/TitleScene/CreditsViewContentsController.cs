/*
 * Fills the title-screen credits with one text object per name, cloned from hidden template texts,
 * for three sources: crowdfunding backers parsed from a text asset into orderer and landowner
 * lists, a list of third-party library names set in the inspector, and special-thanks names parsed
 * from a second text asset. Awake fills all three sections, and each public Refresh method can be
 * called again later, reusing the clones kept in per-list caches. Each refresh hides its cached
 * clones, checks and hides its template, and parses its data. It then passes the names to a shared
 * routine that turns on one clone per name and keeps any extra clones hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Serialization;

namespace Scene.TitleScene
{
    [DisallowMultipleComponent]
    public class CreditsViewContentsController : MonoBehaviour
    {
        [SerializeField] private TextAsset _crowdfundingCreditsData;
        [SerializeField] private TMPro.TMP_Text _ordererNameTemplate;
        [SerializeField] private TMPro.TMP_Text _landownerNameTemplate;

        /// <summary>
        /// Before display, entries are trimmed, blank ones are skipped and repeats are dropped; a
        /// null array counts as empty.
        /// </summary>
        [SerializeField] private string[] _thirdPartyLibraryNames = Array.Empty<string>();
        [SerializeField] private TMPro.TMP_Text _thirdPartyLibraryNameTemplate;

        [SerializeField] private TextAsset _specialThanksData;
        [SerializeField] private TMPro.TMP_Text _specialThanksNameTemplate;

        /// <summary>
        /// Clone caches, one per list, where entry i shows the (i+1)th name. Clones are not
        /// destroyed here; they are only hidden when a list shrinks.
        /// </summary>
        private readonly List<TMPro.TMP_Text> _ordererNameInstances = new();
        private readonly List<TMPro.TMP_Text> _landownerNameInstances = new();
        private readonly List<TMPro.TMP_Text> _thirdPartyLibraryNameInstances = new();
        private readonly List<TMPro.TMP_Text> _specialThanksNameInstances = new();

        private void Awake()
        {
            RefreshCrowdfundingBackerNames();
            RefreshThirdPartyLibraryNames();
            RefreshSpecialThanksNames();
        }

        public void RefreshCrowdfundingBackerNames()
        {
            // Hiding first means a missing template or a parse failure leaves the section empty
            // instead of showing stale names.
            HideTextInstances(_ordererNameInstances);
            HideTextInstances(_landownerNameInstances);

            // The non-short-circuit | runs both checks, so both templates are hidden and each
            // missing one logs its own error before the method returns.
            if (!PrepareTemplate(_ordererNameTemplate, nameof(_ordererNameTemplate))
                | !PrepareTemplate(_landownerNameTemplate, nameof(_landownerNameTemplate)))
            {
                return;
            }

            // On a parse failure the error is logged with this component as context and nothing is
            // shown.
            if (!Crowdfunding.CrowdfundingCreditsCatalog.TryParse(_crowdfundingCreditsData, out var catalog, out var error))
            {
                Debug.LogError(error, this);
                return;
            }

            RefreshTextInstances(
                catalog.OrdererCreditNames,
                _ordererNameTemplate,
                _ordererNameInstances,
                "OrdererBackerName");
            RefreshTextInstances(
                catalog.LandownerCreditNames,
                _landownerNameTemplate,
                _landownerNameInstances,
                "LandownerBackerName");
        }

        public void RefreshThirdPartyLibraryNames()
        {
            HideTextInstances(_thirdPartyLibraryNameInstances);

            if (!PrepareTemplate(_thirdPartyLibraryNameTemplate, nameof(_thirdPartyLibraryNameTemplate)))
            {
                return;
            }

            var names = new List<string>();
            // Ordinal comparison makes duplicate detection case-sensitive, so names that differ
            // only by case both appear; the trimmed text is compared, so " Foo" and "Foo" count as
            // one.
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in _thirdPartyLibraryNames ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var normalized = name.Trim();
                if (seenNames.Add(normalized))
                {
                    names.Add(normalized);
                }
            }

            RefreshTextInstances(
                names,
                _thirdPartyLibraryNameTemplate,
                _thirdPartyLibraryNameInstances,
                "ThirdPartyLibraryName");
        }

        public void RefreshSpecialThanksNames()
        {
            HideTextInstances(_specialThanksNameInstances);

            if (!PrepareTemplate(_specialThanksNameTemplate, nameof(_specialThanksNameTemplate)))
            {
                return;
            }

            if (!SpecialThanksCatalog.TryParse(_specialThanksData, out var catalog, out var error))
            {
                Debug.LogError(error, this);
                return;
            }

            RefreshTextInstances(
                catalog.Names,
                _specialThanksNameTemplate,
                _specialThanksNameInstances,
                "SpecialThanksName");
        }

        /// <summary>
        /// Returns false and logs when the template is unassigned or destroyed (Unity's bool
        /// conversion); otherwise it hides the template so the template itself never shows as a
        /// credit line.
        /// </summary>
        private bool PrepareTemplate(TMPro.TMP_Text template, string fieldName)
        {
            if (!template)
            {
                Debug.LogError($"{nameof(CreditsViewContentsController)}.{fieldName} is not assigned.", this);
                return false;
            }

            template.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Entries whose objects have been destroyed are skipped.
        /// </summary>
        private static void HideTextInstances(IEnumerable<TMPro.TMP_Text> instances)
        {
            foreach (var instance in instances)
            {
                if (instance)
                {
                    instance.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Reuses or creates clone i for names[i], renames it with a 1-based suffix (the third
        /// orderer becomes OrdererBackerName_3), sets its text and activates it. Clones past
        /// names.Count are deactivated, so going from 5 names to 2 hides clones 3 to 5.
        /// </summary>
        private static void RefreshTextInstances(
            IReadOnlyList<string> names,
            TMPro.TMP_Text template,
            IList<TMPro.TMP_Text> instances,
            string objectNamePrefix)
        {
            for (var i = 0; i < names.Count; i++)
            {
                var instance = GetOrCreateTextInstance(i, template, instances);
                instance.gameObject.name = $"{objectNamePrefix}_{i + 1}";
                instance.text = names[i];
                instance.gameObject.SetActive(true);
            }

            for (var i = names.Count; i < instances.Count; i++)
            {
                instances[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The caller walks indices upward from 0, so index is either an existing slot or exactly
        /// instances.Count, and appending keeps each list position equal to its index. New clones
        /// are placed under the template's parent.
        /// </summary>
        private static TMPro.TMP_Text GetOrCreateTextInstance(
            int index,
            TMPro.TMP_Text template,
            IList<TMPro.TMP_Text> instances)
        {
            if (index < instances.Count)
            {
                return instances[index];
            }

            var instance = UIInputFactory.CreateDisplay(template, template.transform.parent, false);
            instances.Add(instance);
            return instance;
        }
    }
}
