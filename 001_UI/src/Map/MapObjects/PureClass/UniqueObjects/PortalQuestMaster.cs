/*
 * Builds the quests for a run and attaches them to quest portals looked up by fixed IDs, choosing
 * a block of portals for each patron in the given list. Each quest pairs a demand (items deposited
 * at the portal, or a tag tribute) with a reward that changes item, tag, fam or buff values, plus
 * a description made by filling placeholders in localized templates. The local helper functions
 * share the captured `portal` variable: each block must assign it before creating the demand,
 * because demands read the portal's depositor and `CreateQuest` registers that same portal with
 * the quest manager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BaseSystem;
using Buff.BuffManagerHelpers;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using GameState;
using Items;
using Items.IDemands;
using Items.IRewards;
using Items.Inventory;
using Items.Quests;
using Items.Tag;
using Items.ValueCountSettings;
using Pact.Pacts.ItemParamPacts;
using Utility.Localization;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public class PortalQuestMaster
    {
        /// <summary>
        /// Count per fam entry in the random fam reward, and the count shown in that quest's
        /// preview text before anything is granted.
        /// </summary>
        private const int CommonRandomFamCount = 10;

        /// <summary>
        /// クエストを作成し、ポータルに貼り付ける。
        /// </summary>
        /// <param name="questManager">クエストを管理するオブジェクト。</param>
        /// <param name="portals">クエストを受け取るポータル。</param>
        /// <param name="patrons">engage対象を指定する。</param>
        /// <param name="difficulty">難易度を指定する。</param>
        public void AssignQuest(
            QuestManager questManager,
            Dictionary<string, QuestPortalObject> portals,
            List<Patron> patrons,
            Difficulty difficulty,
            BuffTagsRecorder buffTagsRecorder
            )
        {
            // Shared by the local functions below and reassigned per quest; while it is null,
            // `CreateQuest` throws.
            QuestPortalObject portal = null;

            // Each patron check is separate, so a list with several patrons fills several groups
            // of portals. A portal ID missing from the dictionary makes the indexer throw
            // `KeyNotFoundException` and stops assignment partway.
            if (patrons.Contains(Patron.Gehenna))
            {
                //労働力確保
                SetOrderQuest("PortalConveyor", "Summon-Conveyor");
                // Every order quest costs a tribute of 10 Cash and grants the summon item named by
                // the second argument, in the count that `FamTypes.CATALYST_REWARD` gives for it.
                SetOrderQuest("PortalConveyor2", "Summon-Conveyor2");
                SetOrderQuest("PortalGoblin", "Summon-Worker");
                SetOrderQuest("PortalRaven", "Summon-Transporter");
                SetOrderQuest("PortalSlime", "Summon-Smelter");
                SetOrderQuest("PortalWitch", "Summon-Summoner");
                SetOrderQuest("PortalSalamander", "Summon-Crafter");
            }
            if (patrons.Contains(Patron.Lucifer))
            {
                //生産性拡大
                string targetTagAdd = "Construction";
                string targetDemandItemID = "IronOre";
                string targetDemandItemIDGetOwnLand = "Jade";

                //王家の遺産を得る
                string id = "PortalRelicTag2";
                // The portal is assigned before the demand is built because
                // `CreateDemandItemCount` binds the demand to this portal's depositor.
                portal = portals[id];
                IDemand demand1 = CreateDemandItemCount(new ItemCount(targetDemandItemIDGetOwnLand, 500));
                IReward reward1 = CreateGetTagReward(new TagCount("RelicTag2X10", 1));
                // The quest description is built apart from the reward's own text. Both fill the
                // same "PortalDescGetName" template, so they read the same here.
                string description1 = GenerateDescGetTag("RelicTag2X10", 1);
                portal.SetQuest(CreateQuest(id, demand1, reward1, description1));

                //労働力進化
                id = "PortalWorkerSpeed";
                portal = portals[id];
                IDemand demand2 = CreateDemandItemCount(new ItemCount(targetDemandItemID, 500));
                // The rate 1 is shown with the "P" format, so the description reads 100 % (for
                // example "100.00 %" under the invariant culture).
                IReward reward2 = CreateAddFamWorkSpeedReward(FamType.Worker, 1);
                string description2 = GenerateDescAddFamWorkSpeed(FamType.Worker, 1);
                portal.SetQuest(CreateQuest(id, demand2, reward2, description2));

                //建設詠唱獲得
                id = "PortalAddConstruction";
                portal = portals[id];
                IDemand demand3 = CreateDemandItemCount(new ItemCount(targetDemandItemID, 500));
                // Adds 3 to the parameter found by kind "Construction". The reward text is the
                // bare "PortalAllTagParamAdd" line, while `GenerateDescAddAllItemParam` puts the
                // "PortalDescItemParam" label and " : " in front of the quest description.
                IReward reward3 = CreateAllTagParamAddReward(targetTagAdd, 3);
                string description3 = GenerateDescAddAllItemParam(targetTagAdd, 3);
                portal.SetQuest(CreateQuest(id, demand3, reward3, description3));

                //人材考古学
                //ポータルID : PortalSponsorResourceParam
                {
                    id = "PortalSponsorResourceParam";

                    portal = portals[id];
                    // The tag list comes from the patron list and drives both the reward effects
                    // and the reward visuals, so the two stay in step. An empty list makes
                    // `CreateTagParamAddReward` throw `ArgumentException`.
                    var targetTagIDs = DevelopmentSponsorResources.GetTagIDs(patrons);
                    IDemand demand = CreateDemandItemCount(new ItemCount("Wood", 500));
                    string descriptionTemplate = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    // The "<target_resources>" placeholder is replaced with the sprite display
                    // text for the same patrons. The resulting string serves as both reward text
                    // and quest description.
                    string newDescription = descriptionTemplate.Replace("<target_resources>", DevelopmentSponsorResources.GetSpriteDisplay(patrons));
                    IReward reward = CreateTagParamAddReward(newDescription, targetTagIDs, 1);
                    portal.SetQuest(
                        CreateQuest(id, demand, reward, newDescription),
                        PortalRewardVisualContent.FromTagIDs(targetTagIDs)
                        );
                }

                //闘魂学
                //ポータルID : PortalPickaxeCash
                {
                    id = "PortalPickaxeCash";

                    portal = portals[id];
                    IDemand demand4 = CreateDemandItemCount(new ItemCount("Iron", 20));
                    string d4_2 = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    // Adds 5 to the Cash parameter of Pickaxe only. The localized "{id}D" text is
                    // used unchanged for both reward and quest.
                    IReward reward4 = CreateSpecifyItemsParamAddReward(d4_2, new string[] { "Pickaxe" }, "Cash", 5);
                    portal.SetQuest(CreateQuest(id, demand4, reward4, d4_2));
                }
            }
            if (patrons.Contains(Patron.Mammon))
            {
                //ポータルID : PortalOnPurchaseTag1
                string targetTagAdd = "Luxury";
                string targetDemandItemID = "Amethyst";
                string id;

                {
                    id = "PortalOnPurchaseTag1";

                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount(targetDemandItemID, 500));
                    IReward reward = CreateGetTagReward(new TagCount("OnPurchaseTag1", 1));
                    string description = GenerateDescGetTag("OnPurchaseTag1", 1);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalOrderTag1
                {
                    id = "PortalOrderTag1";

                    portal = portals[id];
                    // A tribute demand counts the Luxury tag through the depositor's recorder
                    // instead of counting deposited items.
                    IDemand demand = CreateDemandTribute(new TagCount(targetTagAdd, 500));
                    IReward reward = CreateGetTagReward(new TagCount("RelicOrderTag1", 10));
                    string description = GenerateDescGetTag("RelicOrderTag1", 10);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalRepaymentTag4
                {
                    id = "PortalRepaymentTag4";

                    portal = portals[id];
                    IDemand demand = CreateDemandTribute(new TagCount("Cash", 10));
                    IReward reward = CreateGetTagReward(new TagCount("RelicRepaymentTag4", 1000));
                    string description = GenerateDescGetTag("RelicRepaymentTag4", 1000);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalGetTransporter
                {
                    id = "PortalGetTransporter";

                    portal = portals[id];
                    IDemand demand = CreateDemandTribute(new TagCount("Cash", 10));
                    // The reward text comes from `CreateGetItemReward`, but the quest shows the
                    // localized "{id}D" text instead. The two strings can differ.
                    IReward reward = CreateGetItemReward(new ItemCount("Summon-Transporter", 5));
                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalGetCashByLandTime
                {
                    id = "PortalGetCashByLandTime";

                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount("Gold", 20));
                    IReward reward = CreateGetTagReward(new TagCount("CashByLandTime", 60));
                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }
            }
            if (patrons.Contains(Patron.Leviathan))
            {
                string id;

                //ポータルID : PortalLemonadeParam
                {
                    id = "PortalLemonadeParam";
                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount("Mushroom", 500));
                    // The tag string passed next to the effect is used only for the display text,
                    // and the effect searches by its own kind. Both are "Cash" here, and they must
                    // match for the text to describe the effect.
                    IReward reward = CreateSpecifyItemParamAddRewardSingle(
                        new ItemParamModifyEffect(
                            new SearchByKind("Cash"),
                            new AddCountItemParamOperation(1)
                            ),
                        "Cash",
                        "Lemonade"
                        );
                    // The quest description carries the item-parameter label prefix. The reward's
                    // own text, built in `CreateSpecifyItemParamAddRewards`, has no prefix and
                    // takes its count from the effect.
                    string description = GenerateDescAddSpecifyItemParam("Lemonade", "Cash", 1);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalLyeParam
                {
                    id = "PortalLyeParam";
                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount("Cobalt", 500));
                    IReward reward = CreateSpecifyItemParamAddRewardSingle(
                        new ItemParamModifyEffect(
                            new SearchByKind("Cash"),
                            new AddCountItemParamOperation(1)
                            ),
                        "Cash",
                        "Lye"
                        );
                    string description = GenerateDescAddSpecifyItemParam("Lye", "Cash", 1);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                {
                    //ポータルID : PortalGetSmelter
                    id = "PortalGetSmelter";

                    portal = portals[id];
                    string targetItemID = "Summon-Smelter";
                    int count = 5;
                    IDemand demand = CreateDemandItemCount(new ItemCount("Lye", 20));
                    IReward reward = CreateGetItemReward(new ItemCount(targetItemID, count));
                    string description = GenerateDescGetItemName(targetItemID, count);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                {
                    //ポータルID : PortalBioplantChemical
                    id = "PortalBioplantChemical";

                    portal = portals[id];
                    // The same ID list feeds the reward targets and the portal visuals. The
                    // reward's view target is the first ID in the list.
                    var targetItemIDs = NewPortalQuestSettings.BioplantTargetItemIDs;
                    IDemand demand = CreateDemandItemCount(new ItemCount("Compost", 20));
                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    IReward reward = CreateSpecifyItemsParamAddReward(description, targetItemIDs, "Chemical", 1);
                    portal.SetQuest(
                        CreateQuest(id, demand, reward, description),
                        PortalRewardVisualContent.FromItemIDs(targetItemIDs)
                        );
                }

                {
                    //ポータルID : PortalPigmentChemical
                    id = "PortalPigmentChemical";

                    portal = portals[id];
                    var targetItemIDs = NewPortalQuestSettings.PigmentTargetItemIDs;
                    IDemand demand = CreateDemandItemCount(new ItemCount("GemPowder", 20));
                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    IReward reward = CreateSpecifyItemsParamAddReward(description, targetItemIDs, "Chemical", 1);
                    portal.SetQuest(
                        CreateQuest(id, demand, reward, description),
                        PortalRewardVisualContent.FromItemIDs(targetItemIDs)
                        );
                }
            }
            if (patrons.Contains(Patron.Satan))
            {
                //生産性拡大
                string targetTagAdd = "Fuel";
                string targetDemandItemID = "Gunpowder";
                // Iron is the demand for both the Salamander speed quest and the crafter summon
                // quest.
                string targetDemandItemIDGetOwnLand = "Iron";

                //火薬生成
                {
                    string id = "PortalGunpowderParam";
                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount("Ruby", 500));
                    IReward reward =
                        CreateSpecifyItemParamAddRewardSingle(
                            new ItemParamModifyEffect(
                                new SearchByKind("Cash"),
                                new AddCountItemParamOperation(1)
                                ),
                            "Cash",
                            "Gunpowder"
                            );
                    string description = GenerateDescAddSpecifyItemParam("Gunpowder", "Cash", 1);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //加工速度
                {
                    string id = "PortalSalamanderSpeed";
                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount(targetDemandItemIDGetOwnLand, 20));
                    // A rate of 0.25 is shown through the "P" format as 25 % (for example "25.00
                    // %").
                    IReward reward = CreateAddFamWorkSpeedReward(FamType.Crafter, 0.25f);
                    string description = GenerateDescAddFamWorkSpeed(FamType.Crafter, 0.25f);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //建委: 燃料獲得
                {
                    string id = "PortalAddFuel";

                    portal = portals[id];
                    IDemand demand4 = CreateDemandItemCount(new ItemCount(targetDemandItemID, 20));
                    IReward reward4 = CreateAllTagParamAddReward(targetTagAdd, 3);
                    string description4 = GenerateDescAddAllItemParam(targetTagAdd, 3);
                    portal.SetQuest(CreateQuest(id, demand4, reward4, description4));
                }
                {
                    string id = "PortalGetCrafter";

                    portal = portals[id];
                    string targetItemID = "Summon-Crafter";
                    int count = 2;
                    IDemand demand = CreateDemandItemCount(new ItemCount(targetDemandItemIDGetOwnLand, 20));
                    IReward reward = CreateGetItemReward(new ItemCount(targetItemID, count));
                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }
                {
                    string id = "PortalGoldCash";

                    portal = portals[id];
                    IDemand demand = CreateDemandItemCount(new ItemCount("Mercury", 20));

                    string description = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    // Adds 5 to the Cash parameter of Gold. The same localized text is used as
                    // both reward text and quest description.
                    IReward reward = CreateSpecifyItemsParamAddReward(description, new string[] { "Gold" }, "Cash", 5);

                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }
            }
            if (patrons.Contains(Patron.Belphegor))
            {
                // Drawn once here and used only by the MagicChunk Cash demand. The other gem
                // quests below draw their own gem, so the gems can differ.
                var targetGemItemID = ItemDB.GetRandomGemID();

                {
                    const string id = "PortalGetRandomFam";
                    portal = portals[id];

                    var famItemCounts = new List<ItemCount>();
                    // Builds one candidate per ID in `ItemIDs.FAM`, each with
                    // `CommonRandomFamCount`. The reward draws from this list when it is granted.
                    foreach (string famID in ItemIDs.FAM)
                    {
                        famItemCounts.Add(new ItemCount(famID, CommonRandomFamCount));
                    }
                    IDemand demand = CreateDemandItemCount(new ItemCount("MagicChunk", 20));
                    const string randomFamDescriptionTemplateKey = "PortalDescGetName";
                    string randomFamDescriptionTemplate = LocalizedTextGetter.GetMapObjectData(randomFamDescriptionTemplateKey);
                    string randomFamPreviewName = LocalizedTextGetter.GetMessageData("RandomFam");
                    // Until the reward is granted, the text shows the generic "RandomFam" name
                    // with count 10.
                    string description = FormatRandomRewardDescription(
                        randomFamDescriptionTemplate,
                        randomFamPreviewName,
                        CommonRandomFamCount);

                    IReward reward = CreateRandomItemCountReward(
                        famItemCounts,
                        description);

                    // After the reward is granted, the completion text uses the granted key's name
                    // and count when a value count was granted. Otherwise it falls back to the
                    // preview name and `CommonRandomFamCount`.
                    portal.SetQuest(CreateQuest(
                        id,
                        demand,
                        reward,
                        description,
                        rewardGrantResult => FormatRandomRewardDescription(
                            randomFamDescriptionTemplate,
                            rewardGrantResult.HasGrantedValueCount ? rewardGrantResult.RewardKey.GetName() : randomFamPreviewName,
                            rewardGrantResult.HasGrantedValueCount ? rewardGrantResult.Count : CommonRandomFamCount)));
                }

                //スキル想起コスト減
                {
                    string id = "PortalReduceSkillCost";
                    portal = portals[id];

                    IDemand demand = CreateDemandTribute(new TagCount("Magic", 500));
                    IReward reward = CreateGetTagReward(new TagCount("ReduceSkillCost", 3));
                    string description = GenerateDescGetTag("ReduceSkillCost", 3);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }
                //ポータルID : PortalMagicChunkCash
                {
                    const string addItemID = "MagicChunk";
                    const int count = 1;
                    const string targetTag = "Cash";

                    const string id = "PortalMagicChunkCash";
                    portal = portals[id];
                    // The demand is 500 of the gem drawn at the top of this block. The reward adds
                    // 1 to the Cash parameter of MagicChunk.
                    IDemand demand = CreateDemandItemCount(new ItemCount(targetGemItemID, 500));
                    IReward reward =
                        CreateSpecifyItemParamAddRewardSingle(
                            new ItemParamModifyEffect(
                                new SearchByKind(targetTag),
                                new AddCountItemParamOperation(count)
                                ),
                            targetTag,
                            addItemID
                            );
                    string description = GenerateDescAddSpecifyItemParam(addItemID, targetTag, count);
                    portal.SetQuest(CreateQuest(id, demand, reward, description));
                }

                //ポータルID : PortalRandomGemMagic
                {
                    const string id = "PortalRandomGemMagic";
                    portal = portals[id];
                    // A second random gem is drawn, and its localized name fills "<target_gem>".
                    // The same ID is used as the reward target and for the visuals, so the text
                    // and the effect name the same gem.
                    var randomItemID = ItemDB.GetRandomGemID();
                    IDemand demand = CreateDemandTribute(new TagCount("Magic", 500));
                    string descriptionTemplate = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    string newDescription = descriptionTemplate.Replace("<target_gem>", ItemParamGetter.GetName(randomItemID));
                    IReward reward = CreateSpecifyItemsParamAddReward(newDescription, new[] { randomItemID }, "Magic", 3);
                    portal.SetQuest(
                        CreateQuest(id, demand, reward, newDescription),
                        PortalRewardVisualContent.FromItemIDs(new[] { randomItemID })
                        );
                }

                //ランダム宝玉+遺物系財宝
                {
                    const string id = "PortalGetRandomRelicGem";
                    portal = portals[id];

                    // A third independent random gem, used only as this quest's demand item.
                    string randomItemID = ItemDB.GetRandomGemID();
                    IReadOnlyList<string> targetTagIDs = NewPortalQuestSettings.RelicGemRewardTagIDs;
                    var targetTags = new List<TagCount>();
                    foreach (var tag in targetTagIDs)
                    {
                        // Every relic-gem tag candidate carries a count of 2000, so whichever tag
                        // is drawn grants 2000.
                        targetTags.Add(new TagCount(tag, 2000));
                    }

                    IDemand demand = CreateDemandItemCount(new ItemCount(randomItemID, 500));
                    string descriptionTemplate = LocalizedTextGetter.GetMapObjectData($"{id}D");
                    const string randomRelicDescriptionTemplateKey = "PortalDescGetName";
                    string randomRelicDescriptionTemplate = LocalizedTextGetter.GetMapObjectData(randomRelicDescriptionTemplateKey);
                    // Before the grant, the reward and quest show the raw "{id}D" template. After
                    // the grant, `FormatRandomRelicRewardCompletionBody` fills "PortalDescGetName"
                    // with the drawn tag, or gives an empty string if nothing was granted.
                    var randomReward = CreateGetRandomTagReward(
                        targetTags,
                        descriptionTemplate);
                    IReward reward = randomReward;
                    portal.SetQuest(CreateQuest(
                        id,
                        demand,
                        reward,
                        descriptionTemplate,
                        rewardGrantResult => FormatRandomRelicRewardCompletionBody(
                            randomRelicDescriptionTemplate,
                            rewardGrantResult)),
                        PortalRewardVisualContent.FromTagIDs(targetTagIDs));
                }
            }

            #region 局所クラス | デマンド | 報酬 | クエスト
            // Used only in the Gehenna block. It reads `CATALYST_REWARD` twice with the same key,
            // once for the reward count and once for the description.
            void SetOrderQuest(string id, string targetDemandItemID)
            {
                portal = portals[id];
                IDemand demand = CreateDemandTribute(new TagCount("Cash", 10));
                IReward reward = CreateGetItemReward(new ItemCount(targetDemandItemID, FamTypes.CATALYST_REWARD[targetDemandItemID]));
                string description = GenerateDescGetItemName(targetDemandItemID, FamTypes.CATALYST_REWARD[targetDemandItemID]);
                portal.SetQuest(CreateQuest(id, demand, reward, description));
            }

            // Reads the depositor of whichever portal is current, so it must be called after
            // `portal` is assigned.
            ItemCountDemand CreateDemandItemCount(ItemCount i)
            {
                return new ItemCountDemand(portal.GetDepositor(), i, "DemandCountItem", null);
            }
            // Counts tribute through the current portal depositor's recorder.
            TributeDemand CreateDemandTribute(TagCount v)
            {
                return new TributeDemand(portal.GetDepositor().GetRecorder(), v, "DemandCountTribute");
            }
            AddValueCountReward CreateGetItemReward(ItemCount itemCount)
            {
                // Fills the "<name>" and "<count>" placeholders. For example,
                // `ItemCount("Summon-Transporter", 5)` gives the item's localized name and "5".
                string desc = LocalizedTextGetter.GetMapObjectData("PortalDescGetName");
                string name = ItemParamGetter.GetName(itemCount.ItemID);
                string newDesc = desc.Replace("<name>", name).Replace("<count>", itemCount.Count.ToString());
                return new AddValueCountReward(InventoryManager.playerInventory.GetDB(), itemCount, newDesc);
            }
            AddRandomValueCountReward CreateRandomItemCountReward(List<ItemCount> itemCounts, string description)
            {
                // Random item rewards go into the player inventory's DB, while random tag rewards
                // go into `buffTagsRecorder`.
                return new AddRandomValueCountReward(InventoryManager.playerInventory.GetDB(), itemCounts, description);
            }
            AddRandomValueCountReward CreateGetRandomTagReward(List<TagCount> tagCounts, string description)
            {
                return new AddRandomValueCountReward(buffTagsRecorder, tagCounts, description);
            }
            AddValueCountReward CreateGetTagReward(ValueCount v)
            {
                string desc = LocalizedTextGetter.GetMapObjectData("PortalDescGetName");
                string name;
                // Only `TagCount` values are accepted; any other `ValueCount` throws
                // `ArgumentOutOfRangeException`.
                if (v is TagCount tag) name = TagParamGetter.GetName(tag.TagID);
                else throw new ArgumentOutOfRangeException(nameof(v));
                string newDesc = desc.Replace("<name>", name).Replace("<count>", v.Count.ToString());
                return new AddValueCountReward(buffTagsRecorder, v, newDesc);
            }
            ModifyFamParamReward CreateAddFamWorkSpeedReward(FamType famType, float increaseRate)
            {
                // If no WorkSpeed modifier can be built for the fam type, this throws and
                // assignment stops. Portals set earlier in the call keep their quests.
                if (!FamSpeedModifierUtility.TryCreateBaseRateAdd(
                        FamParamsManager.Instance,
                        famType,
                        FamParamName.WorkSpeed,
                        increaseRate,
                        out FamParamModifierStruct modification))
                    throw new InvalidOperationException($"WorkSpeed was not found for FamType '{famType}'.");

                return new ModifyFamParamReward(
                    LocalizedTextGetter.GetMapObjectData("PortalDescAddFamSpeed")
                        .Replace("<name_fam>", LocalizedTextGetter.GetCharacterData(famType))
                        .Replace("<percent>", increaseRate.ToString("P")),
                    famType,
                    modification);
            }
            // Throws when the list is null or empty. The first ID becomes the view target, and a
            // copy of the whole list becomes the set of targets.
            ModifyItemParamReward CreateSpecifyItemsParamAddReward(string description, IReadOnlyList<string> targetItemIDs, string targetTagID, int addCount)
            {
                // ★複数個対応
                if (targetItemIDs == null || targetItemIDs.Count == 0)
                    throw new ArgumentException("Target items are required.", nameof(targetItemIDs));
                var targetTag = targetTagID;
                ItemParamModifyEffect modification =
                    new(
                        new SearchByKind(targetTag),
                        new AddCountItemParamOperation(addCount)
                        );
                return new ModifyItemParamReward(description, targetItemIDs[0], modification, new List<string>(targetItemIDs));
            }
            ModifyItemParamReward CreateSpecifyItemParamAddRewardSingle(ItemParamModifyEffect effect, string targetTag, string targetItemID)
            {
                return CreateSpecifyItemParamAddRewards(new ()
                {
                    (effect,targetTag,targetItemID)
                });
            }
            // Builds one effect per tag, each adding `addCount`. The first tag is the view target,
            // and the target-item list is null.
            ModifyItemParamReward CreateTagParamAddReward(string description, IReadOnlyList<string> targetTagIDs, int addCount)
            {
                // ★Tag対応
                if (targetTagIDs == null || targetTagIDs.Count == 0)
                    throw new ArgumentException("Target Tags are required.", nameof(targetTagIDs));
                var list = new List<ItemParamModifyEffect>();
                foreach (var targetTagID in targetTagIDs)
                {
                    ItemParamModifyEffect modification = new(
                            new SearchByKind(targetTagID),
                            new AddCountItemParamOperation(addCount));
                    list.Add(modification);
                }
                return new ModifyItemParamReward(description, targetTagIDs[0], list, (List<string>)null);
            }
            ModifyItemParamReward CreateAllTagParamAddReward(string targetTagID, int addCount)
            {
                ItemParamModifyEffect modification = new(
                        new SearchByKind(targetTagID),
                        new AddCountItemParamOperation(addCount));
                string desc = LocalizedTextGetter.GetMapObjectData("PortalAllTagParamAdd");
                string newDesc = desc.Replace("<tag>", TagParamGetter.GetName(targetTagID)).Replace("<count>", addCount.ToString("0"));
                // The reward carries a single effect with a null target-item list, and its text is
                // the bare "PortalAllTagParamAdd" line with the count written as "0".
                return new ModifyItemParamReward(newDesc, targetTagID, new List<ItemParamModifyEffect>() { modification }, (List<string>)null);
            }
            Quest CreateQuest(string questID, IDemand d, IReward r, string description, Func<RewardGrantResult, string> completionBodyFormatter = null)
            {
                if (portal == null) throw new NullReferenceException("Portal is null");

                // Registers the current portal under the quest ID before the quest is built. The
                // quest is tied to the same portal's depositor.
                questManager.SetPortal(questID, portal);
                var questArgs = new QuestArgs(difficulty, d, r, description, completionBodyFormatter, questID);
                var quest = new Quest(questArgs, portal.GetDepositor());
                return quest;
            }
            #endregion

            #region ローカル関数
            // Static local functions capture no state. They fill "<count>" before "<name>", the
            // reverse of the reward builders; this does not change the result for these two
            // placeholders.
            static string GenerateDescGetTag(string tagID, int getCount)
            {
                return LocalizedTextGetter.GetMapObjectData("PortalDescGetName")
                    .Replace("<count>", getCount.ToString())
                    .Replace("<name>", TagParamGetter.GetName(tagID));
            }
            static string GenerateDescGetItemName(string itemId, int getCount)
            {
                return LocalizedTextGetter.GetMapObjectData("PortalDescGetName")
                    .Replace("<count>", getCount.ToString())
                    .Replace("<name>", ItemParamGetter.GetName(itemId));
            }
            // Used both for the random fam preview text and for its completion text after the
            // grant.
            static string FormatRandomRewardDescription(string template, string name, int count)
            {
                return template
                    .Replace("<count>", count.ToString())
                    .Replace("<name>", name);
            }
            
            // Formats the rate as a percentage, as in `CreateAddFamWorkSpeedReward`, so the quest
            // text matches the reward text.
            string GenerateDescAddFamWorkSpeed(FamType famType, float addValue)
            {
                return LocalizedTextGetter.GetMapObjectData("PortalDescAddFamSpeed")
                    .Replace("<percent>", addValue.ToString("P"))
                    .Replace("<name_fam>", LocalizedTextGetter.GetCharacterData(famType));
            }
            // Prefixes the localized "PortalDescItemParam" label and " : " to the all-tag text.
            string GenerateDescAddAllItemParam(string targetTag, int addValue)
            {
                StringBuilder sb = new();
                sb.Append(LocalizedTextGetter.GetMapObjectData("PortalDescItemParam"));
                sb.Append(" : ");
                sb.Append(LocalizedTextGetter.GetMapObjectData("PortalAllTagParamAdd")
                    .Replace("<tag>", TagParamGetter.GetName(targetTag))
                    .Replace("<count>", addValue.ToString()));
                return sb.ToString();
            }
            string GenerateDescAddSpecifyItemParam(string targetItem, string targetTag, int addValue)
            {
                StringBuilder sb = new();
                sb.Append(LocalizedTextGetter.GetMapObjectData("PortalDescItemParam"));
                sb.Append(" : ");
                sb.Append(LocalizedTextGetter.GetMapObjectData("PortalDescAddSpecifyItemParam")
                    .Replace("<name_item>", ItemParamGetter.GetName(targetItem))
                    .Replace("<tag>", TagParamGetter.GetName(targetTag))
                    .Replace("<count>", addValue.ToString()));
                return sb.ToString();
            }
            // Builds one text line per effect and joins the lines with "\n". The count comes from
            // each effect's `GetApplyCount` formatted with "0", so 1 becomes "1". The view target
            // is the first entry's item. An empty list yields an empty description and an empty
            // view target.
            ModifyItemParamReward CreateSpecifyItemParamAddRewards(List<(ItemParamModifyEffect effect, string targetTag, string targetItemID)> effects)
            {
                string displayDesc = "";
                List<ItemParamModifyEffect> list = new();
                List<string> targetItems = new();
                string viewTarget = "";
                foreach (var effect in effects)
                {
                    // A newline is added only before the second and later lines, so the text never
                    // starts with a blank line.
                    if(displayDesc != "") displayDesc += "\n";
                    if (viewTarget == "") viewTarget = effect.targetItemID;
                    string desc = LocalizedTextGetter.GetMapObjectData("PortalDescAddSpecifyItemParam")
                        .Replace("<name_item>", ItemParamGetter.GetName(effect.targetItemID));
                    float applyCount = effect.effect.GetApplyCount();
                    string newDesc =
                        desc.Replace("<tag>", TagParamGetter.GetName(effect.targetTag))
                            .Replace("<count>", applyCount.ToString("0"));
                    displayDesc += newDesc;
                    list.Add(effect.effect);
                    targetItems.Add(effect.targetItemID);
                }
                return new ModifyItemParamReward(displayDesc, viewTarget, list, targetItems);
            }
            string FormatRandomRelicRewardCompletionBody(
                string descriptionTemplate,
                RewardGrantResult rewardGrantResult)
            {
                // Without a granted value count there is nothing to name, so the completion body
                // is left empty.
                if (!rewardGrantResult.HasGrantedValueCount)
                    return string.Empty;

                return FormatRandomRewardDescription(
                    descriptionTemplate,
                    rewardGrantResult.RewardKey.GetName(),
                    rewardGrantResult.Count);
            }
            #endregion
        }
    }
}
