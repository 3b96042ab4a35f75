/*
 * String constants for item IDs, plus grouped lists of some of them. ItemDB lookups match the
 * exact itemID text, so a constant finds an item only if the asset uses the same string.
 */
using System.Collections.Generic;

namespace Items
{
    /// <summary>
    /// 独自IDのアイテムID定数。<see cref="Items.Item.itemID"/> および
    /// 召魂 CSV・<see cref="Fams.EditIfFamAdd.FamType"/> の catalystItemID と対応する。
    /// </summary>
    public static class ItemIDs
    {
        /// <summary>
        /// The same "None" sentinel that Item uses for an empty tag slot, that EconomyExchange
        /// rejects as a reward ID, and that ItemParamGetter precaches.
        /// </summary>
        public const string None = "None";


        // 召魂（召喚）— CatalystConfigPact / CatalystItemIncreasePact 等
        public const string Caretaker = "Summon-Caretaker";
        public const string Conveyor = "Summon-Conveyor";
        public const string Conveyor2 = "Summon-Conveyor2";
        public const string Crafter = "Summon-Crafter";
        public const string Farmer = "Summon-Farmer";
        public const string Smelter = "Summon-Smelter";
        public const string Summoner = "Summon-Summoner";
        public const string Transporter = "Summon-Transporter";
        public const string TransporterExit = "Summon-TransporterExit";
        public const string Worker = "Summon-Worker";
        public const string Splitter = "Summon-Splitter";
        public const string Splitter2 = "Summon-Splitter2";

        /// <summary>
        /// Five catalyst IDs; Caretaker, Farmer and the factory pieces are not included. These
        /// lists are readonly references but remain mutable List instances shared by all callers.
        /// </summary>
        public static readonly List<string> FAM = new List<string>
        {
            Crafter,
            Smelter,
            Summoner,
            Transporter,
            Worker,
        };

        /// <summary>
        /// Both conveyor variants, which also appear in FACTORY_FAM.
        /// </summary>
        public static readonly List<string> CONVEYOR_FAM = new List<string>
        {
            Conveyor,
            Conveyor2,
        };

        /// <summary>
        /// Five entries: the conveyor, transporter-exit and splitter variants.
        /// </summary>
        public static readonly List<string> FACTORY_FAM = new List<string>
        {
            Conveyor,
            Conveyor2,
            TransporterExit,
            Splitter,
            Splitter2,
        };


        public const string Wand = "Wand";

    

        /// <summary>
        /// Holds only Wand.
        /// </summary>
        public static readonly List<string> OTHER_EQUIP = new List<string>
        {
            Wand
        };





        // 素材・資源
        public const string Adamantite = "Adamantite";
        public const string Coin = "Coin";
        public const string Compost = "Compost";
        public const string GemPowder = "GemPowder";
        public const string Gold = "Gold";
        public const string Gunpowder = "Gunpowder";
        public const string Honey = "Honey";
        public const string Iron = "Iron";
        public const string Lemonade = "Lemonade";
        public const string Lye = "Lye";
        public const string Mercury = "Mercury";
        public const string Mythril = "Mythril";
        public const string Nitro = "Nitro";
        public const string Oil = "Oil";
        public const string Orichalcum = "Orichalcum";
        public const string Pickaxe = "Pickaxe";
        public const string Soda = "Soda";
        public const string SusPowder = "SusPowder";
        public const string Amethyst = "Amethyst";
        public const string Cinnabar = "Cinnabar";
        public const string Cobalt = "Cobalt";
        public const string Jade = "Jade";
        public const string GoldOre = "GoldOre";
        public const string IronOre = "IronOre";
        public const string Ruby = "Ruby";

        public const string Lemon = "Lemon";
        public const string Mushroom = "Mushroom";
        public const string Olive = "Olive";
        public const string Salt = "Salt";
        public const string Sulfur = "Sulfur";
        public const string Wax = "Wax";
        public const string Wood = "Wood";
        public const string MagicChunk = "MagicChunk"; // カタリストのIDに使うので除外しないでください
    }
}
