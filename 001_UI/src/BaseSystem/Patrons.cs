/*
 * Static registry of the eight patrons: fixed per-patron lookup tables (tag, safe id, summon
 * catalyst, biome, familiar type, difficulty, image addresses), the mutable list of contactable
 * patrons and a sprite cache. InitializeAsync must finish before GetFaceIcon, GetCorpIcon or
 * GetStand are called, since their dictionaries stay null until then; GetHiddenFaceIcon returns
 * null in that state instead. AddCanContactPatron and SetCanContactPatrons change the contact list
 * only after checking the build content policy and the implemented list.
 */
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Fams;
using Map.Biome;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace BaseSystem
{
    public static class Patrons
    {
        public static readonly List<Patron> ALL_PATRONS = new()
        {
            Patron.Gehenna,
            Patron.Lucifer,
            Patron.Beelzebub,
            Patron.Mammon,
            Patron.Asmodeus,
            Patron.Leviathan,
            Patron.Belphegor,
            Patron.Satan,
        };
        /// <summary>
        /// SetCanContactPatrons re-adds these after any list it is given, so they stay contactable
        /// whenever the build policy includes them.
        /// </summary>
        public static readonly Patron[] INITIAL_CONTACT_PATRONS = new[]
        {
            Patron.Gehenna,
            Patron.Lucifer,
            Patron.Leviathan,
            Patron.Satan,
        };
        /// <summary>
        /// The patrons AddCanContactPatron accepts; Beelzebub and Asmodeus are missing, so these
        /// methods never add them to CAN_CONTACT_PATRONS.
        /// </summary>
        public static readonly Patron[] IMPLEMENTED_CONTACT_PATRONS = new[]
        {
            Patron.Gehenna,
            Patron.Lucifer,
            Patron.Mammon,
            Patron.Leviathan,
            Patron.Belphegor,
            Patron.Satan,
        };
        /// <summary>
        /// Mutable shared state; it begins with the same four patrons as INITIAL_CONTACT_PATRONS.
        /// </summary>
        public static readonly List<Patron> CAN_CONTACT_PATRONS = new()
        {
            Patron.Gehenna,
            Patron.Lucifer,
            Patron.Leviathan,
            Patron.Satan,
        };
        public static readonly Dictionary<Patron, string> TAG = new()
        {
            { Patron.Gehenna, "Cash" },
            { Patron.Lucifer, "Construction" },
            { Patron.Beelzebub, "Grocery" },
            { Patron.Mammon, "Luxury" },
            { Patron.Asmodeus, "Fertilizer" },
            { Patron.Leviathan, "Chemical" },
            { Patron.Belphegor, "Magic" },
            { Patron.Satan, "Fuel" },
        };
        public static readonly Dictionary<Patron, string> SAFE = new()
        {
            { Patron.Gehenna, "Safe1" },
            { Patron.Lucifer, "Safe2" },
            { Patron.Beelzebub, "Safe3" },
            { Patron.Mammon, "Safe4" },
            { Patron.Asmodeus, "Safe5" },
            { Patron.Leviathan, "Safe6" },
            { Patron.Belphegor, "Safe7" },
            { Patron.Satan, "Safe8" },
        };
        public static readonly Dictionary<Patron, string> SUMMON_CATALYST = new()
        {
            { Patron.Gehenna, "Summon-Conveyor" },
            { Patron.Lucifer, "Summon-Worker" },
            { Patron.Beelzebub, "Summon-Caretaker" },
            { Patron.Mammon, "Summon-Transporter" },
            { Patron.Asmodeus, "Summon-Farmer" },
            { Patron.Leviathan, "Summon-Smelter" },
            { Patron.Belphegor, "Summon-Summoner" },
            { Patron.Satan, "Summon-Crafter" },
        };
        /// <summary>
        /// Gehenna has no entry, so indexing BIOME with it throws KeyNotFoundException; TryGetValue
        /// avoids that.
        /// </summary>
        public static readonly Dictionary<Patron, BiomeType> BIOME = new()
        {
            { Patron.Lucifer, BiomeType.Forest },
            { Patron.Beelzebub, BiomeType.Resort },
            { Patron.Mammon, BiomeType.Cliff },
            { Patron.Asmodeus, BiomeType.Grassland },
            { Patron.Leviathan, BiomeType.Swamp },
            { Patron.Belphegor, BiomeType.Taiga },
            { Patron.Satan, BiomeType.Volcano },
        };
        public static readonly Dictionary<Patron, EditIfFamAdd.FamType> FAM = new()
        {
            { Patron.Gehenna, EditIfFamAdd.FamType.Conveyor },
            { Patron.Lucifer, EditIfFamAdd.FamType.Worker },
            { Patron.Beelzebub, EditIfFamAdd.FamType.Caretaker },
            { Patron.Mammon, EditIfFamAdd.FamType.Transporter },
            { Patron.Asmodeus, EditIfFamAdd.FamType.Farmer },
            { Patron.Leviathan, EditIfFamAdd.FamType.Smelter },
            { Patron.Belphegor, EditIfFamAdd.FamType.Summoner },
            { Patron.Satan, EditIfFamAdd.FamType.Crafter },
        };
        private static readonly Dictionary<Patron, string> FaceIconAddress = new()
        {
            { Patron.Gehenna, "portrait_patron_gehenna" },
            { Patron.Lucifer, "portrait_patron_lucifer" },
            { Patron.Beelzebub, "portrait_patron_beelzebub" },
            { Patron.Mammon, "portrait_patron_mammon" },
            { Patron.Asmodeus, "portrait_patron_asmodeus" },
            { Patron.Leviathan, "portrait_patron_leviathan" },
            { Patron.Belphegor, "portrait_patron_belphegor" },
            { Patron.Satan, "portrait_patron_satan" },
        };
        private const string HiddenFaceIconSuffix = "_hidden";
        /// <summary>
        /// Only these three have a hidden portrait; its address is the face icon address plus
        /// "_hidden", e.g. "portrait_patron_mammon_hidden".
        /// </summary>
        private static readonly HashSet<Patron> HiddenFaceIconPatrons = new()
        {
            Patron.Mammon,
            Patron.Asmodeus,
            Patron.Belphegor,
        };
        private static readonly Dictionary<Patron, string> StandAddress = new()
        {
            { Patron.Gehenna, "pic_patron_gehenna" },
            { Patron.Lucifer, "pic_patron_lucifer" },
            { Patron.Beelzebub, "pic_patron_beelzebub" },
            { Patron.Mammon, "pic_patron_mammon" },
            { Patron.Asmodeus, "pic_patron_asmodeus" },
            { Patron.Leviathan, "pic_patron_leviathan" },
            { Patron.Belphegor, "pic_patron_belphegor" },
            { Patron.Satan, "pic_patron_satan" },
        };
        public static readonly Dictionary<Patron, string> DIFFICULTY = new()
        {
            { Patron.Gehenna, "None" },
            { Patron.Lucifer, "Low" },
            { Patron.Beelzebub, "High" },
            { Patron.Mammon, "Mid" },
            { Patron.Asmodeus, "Mid" },
            { Patron.Leviathan, "Low" },
            { Patron.Belphegor, "High" },
            { Patron.Satan, "Mid" },
        };

        /// <summary>
        /// Null until InitializeAsync; each run replaces all three with new dictionaries, so Add
        /// never meets an entry left by a previous run.
        /// </summary>
        private static Dictionary<Patron, Sprite> _faceIcons;
        private static Dictionary<Patron, Sprite> _hiddenFaceIcons;
        private static Dictionary<Patron, Sprite> _stands;

        /// <summary>
        /// Silently ignores a patron the build excludes, one that is not implemented, or one
        /// already listed, so repeated calls keep a single entry.
        /// </summary>
        public static void AddCanContactPatron(Patron patron)
        {
            if (!BuildContentPolicy.IsPatronIncluded(patron))
            {
                return;
            }

            if (!IsImplementedContactPatron(patron))
            {
                return;
            }

            if (!CAN_CONTACT_PATRONS.Contains(patron))
            {
                CAN_CONTACT_PATRONS.Add(patron);
            }
        }

        /// <summary>
        /// A null argument falls back to the initial list, and the initial four are always appended
        /// afterwards. Example: [Mammon, Beelzebub] gives Mammon, Gehenna, Lucifer, Leviathan,
        /// Satan, because Beelzebub is not implemented (assuming the build includes all of them).
        /// </summary>
        public static void SetCanContactPatrons(IEnumerable<Patron> patrons)
        {
            CAN_CONTACT_PATRONS.Clear();

            foreach (Patron patron in patrons ?? INITIAL_CONTACT_PATRONS)
            {
                AddCanContactPatron(patron);
            }

            foreach (Patron patron in INITIAL_CONTACT_PATRONS)
            {
                AddCanContactPatron(patron);
            }
        }

        public static bool IsImplementedContactPatron(Patron patron)
        {
            return IMPLEMENTED_CONTACT_PATRONS.Contains(patron);
        }

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _faceIcons = new Dictionary<Patron, Sprite>();
            _hiddenFaceIcons = new Dictionary<Patron, Sprite>();
            _stands = new Dictionary<Patron, Sprite>();
            // Walks the integer range Gehenna..Satan, so every value in it must have an entry in
            // FaceIconAddress and StandAddress, or the indexers throw.
            for (int i = (int)Patron.Gehenna; i <= (int)Patron.Satan; i++)
            {
                Patron patron = (Patron)i;
                string addressIcon = FaceIconAddress[patron];
                string addressStand = StandAddress[patron];
                // Up to three loads per patron, awaited one by one with a cancellation check after
                // each. Cancelling mid-loop leaves the dictionaries partly filled.
                Sprite portrait = await AddressablesLoader.LoadAssetAsync<Sprite>(addressIcon);
                ct.ThrowIfCancellationRequested();
                string addressHiddenIcon = GetHiddenFaceIconAddress(patron);
                Sprite hiddenPortrait = null;
                if (!string.IsNullOrEmpty(addressHiddenIcon))
                {
                    hiddenPortrait = await AddressablesLoader.LoadAssetAsync<Sprite>(addressHiddenIcon);
                }
                ct.ThrowIfCancellationRequested();
                Sprite stand = await AddressablesLoader.LoadAssetAsync<Sprite>(addressStand);
                ct.ThrowIfCancellationRequested();
                _faceIcons.Add(patron, portrait);
                // Only a loaded, non-null hidden sprite is stored; patrons without one are absent
                // from _hiddenFaceIcons.
                if (hiddenPortrait)
                {
                    _hiddenFaceIcons.Add(patron, hiddenPortrait);
                }
                _stands.Add(patron, stand);
            }
        }
        /// <summary>
        /// Throws NullReferenceException before InitializeAsync; returns null for a patron with no
        /// loaded icon.
        /// </summary>
        public static Sprite GetFaceIcon(Patron patron)
        {
            return _faceIcons.GetValueOrDefault(patron);
        }
        public static Sprite GetHiddenFaceIcon(Patron patron)
        {
            return _hiddenFaceIcons?.GetValueOrDefault(patron);
        }

        public static string GetHiddenFaceIconAddress(Patron patron)
        {
            if (!HiddenFaceIconPatrons.Contains(patron))
            {
                return string.Empty;
            }

            if (!FaceIconAddress.TryGetValue(patron, out string baseAddress))
            {
                return string.Empty;
            }

            return baseAddress + HiddenFaceIconSuffix;
        }
        /// <summary>
        /// Returns the same sprite as GetFaceIcon.
        /// </summary>
        public static Sprite GetCorpIcon(Patron patron)
        {
            return _faceIcons.GetValueOrDefault(patron);
        }

        public static Sprite GetStand(Patron patron)
        {
            return _stands.GetValueOrDefault(patron);
        }
    }
}
