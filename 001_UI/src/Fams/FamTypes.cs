/*
 * Holds the static tables that link fam types to catalyst item IDs, tag IDs, crafter kinds,
 * catalyst rewards and portrait addresses, with lookup helpers over them. FAM_CATALYST is built
 * from CATALYST_FAM during type initialisation, so CATALYST_FAM must stay declared above it, and
 * no two catalysts may map to one type, since ToDictionary throws on a duplicate key. The only
 * loaded state is the face icons: InitializeAsync fills them from Addressables, and GetFaceIcon
 * returns null until then.
 */
using Cysharp.Threading.Tasks;
using Items.Craft;
using AddressableSystems;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fams.EditIfFamAdd;
using UnityEngine;

namespace Fams
{
    public static class FamTypes
    {
        /// <summary>
        /// Lists eleven placeable types; None and Farmer are not in it.
        /// </summary>
        public static readonly List<FamType> ALL = new List<FamType>
            {
                FamType.Worker, FamType.Caretaker, FamType.Transporter, FamType.Smelter, FamType.Summoner, FamType.Crafter,
                FamType.Conveyor, FamType.Conveyor2, FamType.TransporterExit,
                FamType.Splitter, FamType.Splitter2
            };
        /// <summary>
        /// Holds only the character fams, which are the first six entries of ALL; conveyors,
        /// splitters and TransporterExit are left out.
        /// </summary>
        public static readonly List<FamType> ALL_CHARACTER_FAM = new List<FamType>
            {
                FamType.Worker, FamType.Caretaker, FamType.Transporter, FamType.Smelter, FamType.Summoner, FamType.Crafter
            };

        public static readonly HashSet<FamType> CANNOT_COPY_FAM = new HashSet<FamType>
            {
                FamType.TransporterExit
            };

        /// <summary>
        /// Holds catalyst item IDs rather than FamType values, and the one ID matches the
        /// TransporterExit key in CATALYST_FAM.
        /// </summary>
        public static readonly HashSet<string> CANNOT_COLLECT_CATALYST = new HashSet<string>
            {
                "Summon-TransporterExit"
            };
        
        /// <summary>
        /// Keys are fam types and values are Addressables addresses. TransporterExit reuses the
        /// Transporter portrait.
        /// </summary>
        private static readonly Dictionary<FamType, string> FACE_ICON_ADDRESS =
            new Dictionary<FamType, string>
            {
                { FamType.Worker, "portrait_fam_goblin" },
                { FamType.Caretaker, "portrait_fam_fairy" },
                { FamType.Transporter, "portrait_fam_raven" },
                { FamType.Smelter, "portrait_fam_slime" },
                { FamType.Summoner, "portrait_fam_witch" },
                { FamType.Crafter, "portrait_fam_salamander" },
                { FamType.Conveyor, "texture_factory_conveyor" },
                { FamType.Conveyor2, "texture_factory_conveyor2" },
                { FamType.TransporterExit, "portrait_fam_raven" },
                { FamType.Splitter, "Splitter" },
                { FamType.Splitter2, "Splitter2" }
            };
        
        /// <summary>
        /// Stays null until InitializeAsync runs, and then gains one entry as each load completes.
        /// </summary>
        private static Dictionary<FamType, Sprite> _faceIcons;

        /// <summary>
        /// コンベア系ファムタイプのリスト
        /// </summary>
        public static readonly List<FamType> CONVEYOR_FAM_TYPES = new List<FamType>
        {
            FamType.Conveyor,
            FamType.Conveyor2,
            FamType.Splitter,
            FamType.Splitter2
        };
        
        /// <summary>
        /// コンベア系カタリストIDのリスト
        /// </summary>
        public static readonly List<string> CONVEYOR_CATALYSTS = new List<string>
        {
            "Summon-Conveyor",
            "Summon-Conveyor2",
            "Summon-Splitter",
            "Summon-Splitter2"
        };
        
        /// <summary>
        /// キャラクター系カタリストIDのリスト
        /// </summary>
        public static readonly List<string> CHARACTER_FAM_CATALYSTS = new List<string>
        {
            "Summon-Worker",
            "Summon-Caretaker",
            "Summon-Transporter",
            "Summon-Farmer",
            "Summon-Smelter",
            "Summon-Summoner",
            "Summon-Crafter"
        };
        
        /// <summary>
        /// カタリストとファムタイプのマッピング
        /// </summary>
        public static readonly Dictionary<string, FamType> CATALYST_FAM = new Dictionary<string, FamType>
        {
            // 召喚カタリスト
            {"Summon-Worker",FamType.Worker},
            {"Summon-Caretaker",FamType.Caretaker},
            {"Summon-Transporter",FamType.Transporter},
            {"Summon-Smelter",FamType.Smelter},
            {"Summon-Summoner",FamType.Summoner},
            {"Summon-Crafter",FamType.Crafter},
            {"Summon-Conveyor",FamType.Conveyor},
            {"Summon-Conveyor2",FamType.Conveyor2},
            {"Summon-TransporterExit",FamType.TransporterExit},
            {"Summon-Splitter",FamType.Splitter},
            {"Summon-Splitter2",FamType.Splitter2}
        };
        
        /// <summary>
        /// FamタイプとカタリストIDの逆引きマッピング
        /// </summary>
        public static readonly Dictionary<FamType, string> FAM_CATALYST = CATALYST_FAM.ToDictionary(
            x => x.Value, x => x.Key);
        
        /// <summary>
        /// カタリストIDと報酬数のマッピング
        /// </summary>
        public static readonly Dictionary<string, int> CATALYST_REWARD = new Dictionary<string, int>
        {
            {"Summon-Worker",2},
            {"Summon-Caretaker",1},
            {"Summon-Transporter",5},
            {"Summon-Smelter",1},
            {"Summon-Summoner",1},
            {"Summon-Crafter",1},
            {"Summon-Conveyor",10},
            {"Summon-Conveyor2",5},
            {"Summon-TransporterExit",1},
            {"Summon-Splitter",10},
            {"Summon-Splitter2",5},
        };

        /// <summary>
        /// Keys are the exact enum names and are compared case-sensitively, unlike the ignore-case
        /// match in FamRegistry.
        /// </summary>
        private static readonly Dictionary<string, FamType> TAG_FAM = new Dictionary<string, FamType>
        {
            // Fam
            { "Worker", FamType.Worker },
            { "Caretaker", FamType.Caretaker },
            { "Transporter", FamType.Transporter },
            { "Smelter", FamType.Smelter },
            { "Summoner", FamType.Summoner },
            { "Crafter", FamType.Crafter },
            { "Conveyor", FamType.Conveyor },
            { "Conveyor2", FamType.Conveyor2 },
            { "TransporterExit", FamType.TransporterExit },
            { "Splitter", FamType.Splitter },
            { "Splitter2", FamType.Splitter2 }
        };
        
        /// <summary>
        /// Covers five crafter kinds. Farmer maps to FamType.Farmer, which has no catalyst or tag
        /// entry in this class's tables.
        /// </summary>
        private static readonly Dictionary<CrafterKind, FamType> CRAFTER_KIND_FAM = new Dictionary<CrafterKind, FamType>
        {
            { CrafterKind.Caretaker, FamType.Caretaker },
            { CrafterKind.Farmer, FamType.Farmer },
            { CrafterKind.Smelter, FamType.Smelter },
            { CrafterKind.Summoner, FamType.Summoner },
            { CrafterKind.Crafter, FamType.Crafter }
        };
        
        /// <summary>
        /// クラフター種別から対応するFamTypeを取得
        /// </summary>
        public static FamType GetFamTypeFromCrafterKind(CrafterKind crafterKind)
        {
            // The indexer throws KeyNotFoundException for any CrafterKind not listed above.
            return CRAFTER_KIND_FAM[crafterKind];
        }
        
        /// <summary>
        /// カタリストIDから対応するFamTypeを取得（存在しない場合はNoneを返す）
        /// </summary>
        /// <param name="catalystItemID">カタリストアイテムID</param>
        /// <returns>対応するFamType（存在しない場合はNone）</returns>
        public static FamType GetFamTypeFromCatalystID(string catalystItemID)
        {
            // Unknown IDs give default(FamType). Summon-Farmer is listed among the character
            // catalysts but has no CATALYST_FAM entry, so it resolves the same way.
            return CATALYST_FAM.GetValueOrDefault(catalystItemID);
        }
        
        /// <summary>
        /// TagIDから対応するFamTypeを取得
        /// </summary>
        /// <param name="tagID">TagID</param>
        /// <returns>対応するFamType、見つからない場合はNone</returns>
        public static FamType GetFamTypeFromTagID(string tagID)
        {
            // Unknown tag IDs, including ones that differ only in case, give default(FamType).
            return TAG_FAM.GetValueOrDefault(tagID);
        }
        
        /// <summary>
        /// ファムタイプに対応する表示アイコンを取得
        /// </summary>
        /// <param name="famType">取得するファムタイプ</param>
        /// <returns>表示アイコン（見つからない場合はnull）</returns>
        public static Sprite GetFaceIcon(FamType famType)
        {
            // Returns null before InitializeAsync has created the dictionary, and also for a type
            // with no icon, such as None.
            return _faceIcons?.GetValueOrDefault(famType);
        }

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            // The token is checked only here. It is not passed to the loads, so cancelling later
            // does not stop them.
            ct.ThrowIfCancellationRequested();
            // Each call creates a fresh dictionary, so calling again replaces earlier icons
            // instead of failing on duplicate keys. While loading runs, GetFaceIcon sees the
            // partly filled dictionary.
            _faceIcons = new Dictionary<FamType, Sprite>();
            foreach (var (fam, address) in FACE_ICON_ADDRESS)
            {
                // Loads run one after another in dictionary order, each awaited before the next
                // begins.
                var icon = await AddressablesLoader.LoadAssetAsync<Sprite>(address);
                _faceIcons.Add(fam, icon);
            }
        }
    }
}
