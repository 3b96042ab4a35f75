/*
 * Tests for the map code: how placed objects are registered and removed, how tilemaps are
 * re-rendered, how port markers and the delivery box cube are shown, how unique objects are chosen
 * to spawn, how trade data is looked up, and the hover info shown for crafters. Scene-based tests
 * start with EngineLoop.Reset and call EngineLoop.Step when they need a frame's updates to run.
 * Private serialized fields, which a scene or prefab asset would normally supply, are filled by
 * reflection. Two shared helpers cut down on setup: CreateChildGrid returns a finished ChildGrid,
 * and CreateSelector builds a spawn selector with a fixed random seed so the choices can be
 * repeated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BaseSystem;
using Harvestable;
using Items.Craft;
using Items.ValueCountSettings;
using Map;
using Map.Biome;
using Map.GridManagerHelpers;
using Map.MapObjects;
using Map.MapObjects.IOPort;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass.FamObjects.CrafterHelpers;
using Map.MapObjects.PureClass.UniqueObjects;
using Map.Tilemaps;
using R3;
using UI.Information;
using UI.Information.FamInfo;
using UnityEngine;
using VolumetricFogAndMist2;
using Xunit;
using static Game.Tests.TestFrames;

namespace Game.Tests
{
    public class MapTests
    {
        /// <summary>
        /// A minimal placeable object that also implements IUniqueObject, so the dictionary's
        /// unique-object index has an ID to count. The asserts look it up by the same "UniqueTest"
        /// string that ID returns.
        /// </summary>
        private sealed class UniqueTestObject : MapObject, IUniqueObject
        {
            public UniqueTestObject(GameObject pivot) : base(new MapObjectParameters("UniqueTestObject", pivot)) { }
            public Rarity Rarity => Rarity.Common;
            public Patron Patron => Patron.Gehenna;
            public string ID => "UniqueTest";
        }

        /// <summary>
        /// Builds one ChildGrid under parentGrid at localAddress, with throwaway fog volumes and a
        /// wired cube prefab. It waits for CreateAsync to finish, so callers get a ready grid with
        /// no awaiting of their own.
        /// </summary>
        internal static ChildGrid CreateChildGrid(ParentGrid parentGrid, Vector2Int localAddress)
        {
            // A child-grid cube prefab with its meshes wired, as the scene asset would have it.
            var cubePrefab = new GameObject("ChildGridCubePrefab");
            // Keeping the prefab inactive means the ChildGridCubeMono added next does not run
            // Awake while its fields are still empty, as with a prefab asset.
            cubePrefab.SetActive(false);
            var cube = cubePrefab.AddComponent<ChildGridCubeMono>();
            // Every private MeshRenderer field of the cube gets its own renderer on a child object
            // named after that field. A MeshRenderer field added to ChildGridCubeMono later is
            // wired with no change here.
            foreach (var field in typeof(ChildGridCubeMono).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                         .Where(field => field.FieldType == typeof(MeshRenderer)))
            {
                var mesh = new GameObject(field.Name);
                mesh.transform.SetParent(cubePrefab.transform);
                field.SetValue(cube, mesh.AddComponent<MeshRenderer>());
            }

            // Each of the three fog volumes is a separate GameObject with a VolumetricFog; the
            // names are only labels.
            VolumetricFog Fog(string name) => new GameObject(name).AddComponent<VolumetricFog>();
            return ChildGrid.CreateAsync(parentGrid, localAddress, Vector3.zero, new GameObject("Anchor"),
                Fog("Unexplored"), Fog("Own"), Fog("Edge"), cubePrefab).GetAwaiter().GetResult();
        }

        [Fact]
        public void MapObjectDictionary_RegistersByCellAndParentGrid_AndDestroyPivotFreesTheCell()
        {
            EngineLoop.Reset();
            var parentGrid = new ParentGrid(new Vector2Int(1, 0), BiomeType.Forest, GridManager.ParentGridSize, 2, null);
            ChildGrid cell = CreateChildGrid(parentGrid, new Vector2Int(1, 1));
            var dictionary = new MapObjectDictionary(new GameObject("Tilemaps").AddComponent<TilemapManager>());
            var changes = new List<MapObjectDictionaryChange>();
            dictionary.OnMapObjectChanged.Subscribe(changes.Add);

            var placed = new UniqueTestObject(new GameObject("Pivot"));
            // The object is moved onto the cell before AddNew, and the asserts below find it
            // through that cell's GlobalAddress.
            placed.MoveToGrid(cell);
            dictionary.AddNew(placed);

            Assert.Same(placed, dictionary.GetMapObject(cell.GlobalAddress));
            Assert.True(cell.IsOccupied);
            Assert.Equal(new MapObject[] { placed }, dictionary.GetMapObjectsOnParentGrid(parentGrid));
            Assert.Equal(new[] { parentGrid }, dictionary.GetParentGridsContainingUniqueObject("UniqueTest"));

            // Only the object's own pivot is destroyed; no dictionary method is called. The
            // asserts that follow show that the dictionary and the cell still drop it.
            placed.DestroyPivot();

            Assert.Null(dictionary.GetMapObject(cell.GlobalAddress));
            Assert.False(cell.IsOccupied);
            Assert.True(placed.IsReleased);
            Assert.Equal(0, dictionary.GetUniqueObjectCount(parentGrid, "UniqueTest"));
            // Exactly two changes are expected, in this order, and no other change kinds.
            Assert.Equal(new[] { MapObjectChangeKind.Added, MapObjectChangeKind.Removed }, changes.Select(change => change.Kind));
            Assert.All(changes, change => Assert.Same(parentGrid, change.ParentGrid));
        }

        // A map rendered again at a new size (placer array re-sized before rendering, as the in-game initializer
        // does): placing an object afterwards hides the floor tile of the newly drawn placer, not of the old one.
        [Fact]
        public void TilemapRenderedAgainAtANewSize_PlacingHidesTheTileOfTheNewPlacer()
        {
            EngineLoop.Reset();
            var prefab = new GameObject(BiomeTypes.GetTilemapPrefabName(BiomeType.Forest));
            prefab.SetActive(false);
            var accent = new GameObject("Accent");
            accent.transform.SetParent(prefab.transform);
            // The placer prefab is wired by hand with the same private fields a prefab asset would
            // carry.
            var placerPrefab = prefab.AddComponent<TilemapPlacer>();
            // Each tuple gives a private field name and the value to put in it. If a field were
            // renamed, GetField would return null and the SetValue call would throw.
            foreach (var (field, value) in new (string, object)[]
                     {
                         ("_tilemap", prefab.GetComponent<UnityEngine.Tilemaps.Tilemap>()),
                         ("_tilemapRenderer", prefab.AddComponent<UnityEngine.Tilemaps.TilemapRenderer>()),
                         ("_accentTilemap", accent.AddComponent<UnityEngine.Tilemaps.Tilemap>()),
                         ("_accentTilemapRenderer", accent.AddComponent<UnityEngine.Tilemaps.TilemapRenderer>()),
                         ("_accentOptions", new Sprite[0]),
                         ("_blockTile", ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>()),
                         ("_biome", BiomeType.Forest),
                     })
                typeof(TilemapPlacer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(placerPrefab, value);
            var manager = new GameObject("Tilemaps").AddComponent<TilemapManager>();
            typeof(TilemapManager).GetField("_placerPrefabs", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(manager, new[] { prefab });

            // Each call builds a new parent grid at address (0,0) with a 2x2 block of registered
            // child grids. It puts that grid at index [5,5] of a size-by-size array, re-sizes the
            // placer array, renders, and returns the placer at [5,5]. Render(11) followed by
            // Render(12) copies a map drawn again at a new size.
            TilemapPlacer Render(int size)
            {
                var parentGrid = new ParentGrid(Vector2Int.zero, BiomeType.Forest, GridManager.ParentGridSize, 2, null);
                var children = new ChildGrid[2, 2];
                for (var x = 0; x < 2; x++)
                    for (var y = 0; y < 2; y++)
                        children[x, y] = CreateChildGrid(parentGrid, new Vector2Int(x, y));
                parentGrid.RegisterChildGrid(children);
                var parentGrids = new ParentGrid[size, size];
                // Parent address (0,0) sits at index 5 of the placer array.
                parentGrids[5, 5] = parentGrid;
                manager.InitializePlacerInstances(size, size);
                // TestFrames.Await waits for the render to finish before the placer is read back.
                TestFrames.Await(manager.RenderTilesAsync(parentGrids, manager.transform, default));
                return manager.PlacerInstances[5, 5];
            }

            var first = Render(11);
            var second = Render(12);
            // Different instances show that the re-size made a new placer, so the checks below
            // tell apart hiding a tile on the new placer from hiding it on the old one.
            Assert.NotSame(first, second);

            // The tile is hidden through the manager's TileDisplayManager and not through a
            // placer, so the asserts show which placer that call reaches.
            manager.TileDisplayManager.EnableTile(false, new Vector2Int(1, 1));

            // Global (1,1) is local cell (2,2): the window starts one cell before child (0,0).
            Assert.Null(second.GetComponent<UnityEngine.Tilemaps.Tilemap>().GetTile(new Vector3Int(2, 2, 0)));
            // The neighbouring local cell (1,1) keeps its tile, so only the one addressed cell was
            // cleared.
            Assert.NotNull(second.GetComponent<UnityEngine.Tilemaps.Tilemap>().GetTile(new Vector3Int(1, 1, 0)));
        }

        // The delivery box's cube sits under its pivot wherever the box is placed.
        [Fact]
        public void DeliveryBox_CubeSitsUnderItsPivot()
        {
            EngineLoop.Reset();
            var pivot = new GameObject("DeliveryBoxPivot");
            // The pivot sits away from the origin, so a cube left at world zero would fail the x
            // and z checks.
            pivot.transform.position = new Vector3(12f, 0f, 7f);
            var cube = new GameObject("Cube");
            cube.transform.SetParent(pivot.transform, false);
            var box = pivot.AddComponent<DeliveryBoxMono>();
            typeof(DeliveryBoxMono).GetField("_cube", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(box, cube);
            // One step gives DeliveryBoxMono a frame to position its cube.
            EngineLoop.Step();

            // Only x and z are compared, to three decimal places; the cube's height is not
            // checked.
            Assert.Equal(12f, cube.transform.position.x, 3);
            Assert.Equal(7f, cube.transform.position.z, 3);
        }

        // A port's side shows only the marker of its current IO type.
        [Fact]
        public void IOEffect_ShowsOneMarkerPerSide()
        {
            EngineLoop.Reset();
            // Marker reads a private marker GameObject of the effect by its field name.
            var effect = TestFrames.Wire(new GameObject("IOEffect").AddComponent<IOEffectMono>());
            GameObject Marker(string name) =>
                (GameObject)typeof(IOEffectMono).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(effect);

            // North is first set to HarvestableOutput and then to Input, so the asserts check that
            // the second call hides the marker shown by the first.
            effect.SetEffects(new IOPorts { north = IOType.HarvestableOutput });
            effect.SetEffects(new IOPorts { north = IOType.Input });

            Assert.True(Marker("_northIn").activeSelf);
            Assert.False(Marker("_northHarvestOut").activeSelf);
            Assert.False(Marker("_eastHarvestOut").activeSelf);
            // East is left at its default in both calls, and the test expects its none marker to
            // be the only one active on that side.
            Assert.True(Marker("_eastNone").activeSelf);
            Assert.False(Marker("_northNone").activeSelf);
        }

        /// <summary>
        /// Builds a selector with one spawn type, TradeTag, that is served by the given provider
        /// and has the given rarity rows. Both predicates accept everything, and the Random is
        /// seeded with 7 so the test's picks are the same on every run.
        /// </summary>
        private static UniqueObjectSpawnSelector CreateSelector(
            UniqueObjectSpawnCandidateProvider provider, params UniqueObjectRarityDefinition[] rarityRows)
        {
            return new UniqueObjectSpawnSelector(
                new Dictionary<UniqueObjectSpawnType, UniqueObjectSpawnCandidateProvider>
                    { [UniqueObjectSpawnType.TradeTag] = provider },
                new[] { new UniqueObjectSpawnTypeDefinition(UniqueObjectSpawnType.TradeTag, -1, 1f) },
                new UniqueObjectRarityTableRepository(rarityRows),
                _ => true,
                _ => true,
                new System.Random(7));
        }

        [Fact]
        public void SpawnSelector_TakesTheRarityOfTheDistanceBand()
        {
            var provider = new UniqueObjectSpawnCandidateProvider(UniqueObjectSpawnType.TradeTag);
            var near = new UniqueObjectSpawnCandidate(UniqueObjectSpawnType.TradeTag, "Near", Rarity.Common, null);
            var far = new UniqueObjectSpawnCandidate(UniqueObjectSpawnType.TradeTag, "Far", Rarity.Legendary, null);
            provider.Add(near);
            provider.Add(far);
            // The row for band 0 puts all its weight in the first rarity column and the row for
            // band 4 puts it all in the last. Since there is one Common and one Legendary
            // candidate, the distance band alone decides which one is taken.
            var selector = CreateSelector(provider,
                new UniqueObjectRarityDefinition(0, 1f, 0f, 0f, 0f, 0f),
                new UniqueObjectRarityDefinition(4, 0f, 0f, 0f, 0f, 1f));

            // (3, -2) is 5 away and falls in the band starting at 4; (1, 2) is 3 away, band 0.
            Assert.True(selector.TryTakeCandidateForType(UniqueObjectSpawnType.TradeTag, new Vector2Int(3, -2), out var first));
            Assert.Same(far, first);
            // Band 0 only allows the first column, so taking "Near" here shows the row weights are
            // read per distance band.
            Assert.True(selector.TryTakeCandidateForType(UniqueObjectSpawnType.TradeTag, new Vector2Int(1, 2), out var second));
            Assert.Same(near, second);
        }

        [Fact]
        public void CandidateProvider_RestoresAFailedTake_ButNotAWithdrawnID()
        {
            var provider = new UniqueObjectSpawnCandidateProvider(UniqueObjectSpawnType.TradeTag);
            provider.Add(new UniqueObjectSpawnCandidate(UniqueObjectSpawnType.TradeTag, "A", Rarity.Common, null));
            provider.Add(new UniqueObjectSpawnCandidate(UniqueObjectSpawnType.TradeTag, "B", Rarity.Common, null));
            var selector = CreateSelector(provider, new UniqueObjectRarityDefinition(0, 1f, 0f, 0f, 0f, 0f));

            // Taking a candidate removes it from the pool: 2 available before, 1 after.
            Assert.True(selector.TryTakeCandidate(Vector2Int.zero, out var taken));
            Assert.Equal(1, provider.GetAvailableCount(Rarity.Common));
            provider.Restore(taken);
            Assert.Equal(2, provider.GetAvailableCount(Rarity.Common));

            Assert.True(selector.TryTakeCandidate(Vector2Int.zero, out var placed));
            // Once its ID has been removed, restoring the same candidate does not add it back, so
            // the count stays at 1.
            provider.Remove(placed.ObjectID);
            provider.Restore(placed);
            Assert.Equal(1, provider.GetAvailableCount(Rarity.Common));
            Assert.True(selector.TryTakeCandidate(Vector2Int.zero, out var last));
            Assert.NotEqual(placed.ObjectID, last.ObjectID);
            // With "A" and "B" both used up, a further take fails and does not throw.
            Assert.False(selector.TryTakeCandidate(Vector2Int.zero, out _));
        }

        [Fact]
        public void TradeRepository_LooksUpDemandsRewardsAndSpawnCandidates()
        {
            var pactTrade = new TradeObjectPropertyDefinition("TradeA", TradeObjectType.TradePact, Rarity.Rare, Patron.Lucifer, null);
            var tagTrade = new TradeObjectPropertyDefinition("TradeB", TradeObjectType.TradeTag, Rarity.Common, Patron.Mammon, null);
            var delivery = new TradeCountsDemandDefinition("D1", TradeDemandType.Delivery, TradeDemandTargetKind.Item, "Iron", 3);
            var stock = new TradeCountsDemandDefinition("D2", TradeDemandType.Stock, TradeDemandTargetKind.Tag, "Cash", 5);
            // Demands are given as (trade ID, demand) pairs, so one demand, stock, is shared by
            // TradeA and TradeB. The last list holds the only value-count reward, the one for
            // TradeB.
            var repository = new TradeObjectMasterRepository(
                new List<TradeObjectPropertyDefinition> { pactTrade, tagTrade },
                new List<(string TradeID, TradeDemandDefinition Demand)> { ("TradeA", delivery), ("TradeB", stock), ("TradeA", stock) },
                new List<TradePactRewardDefinition> { new("TradeA", "SomePact") },
                new List<TradeRecipeRewardDefinition>(),
                new List<TradeValueCountRewardDefinition>(),
                new List<TradeValueCountRewardDefinition> { new("TradeB", "Cash", 2) });

            // TradeA's demands come back in the order their pairs were listed: delivery, then
            // stock.
            Assert.Equal(new TradeDemandDefinition[] { delivery, stock }, repository.GetDemands("TradeA"));
            // An unknown trade ID gives an empty list, not an exception.
            Assert.Empty(repository.GetDemands("Unknown"));
            Assert.True(repository.TryGetPactReward("TradeA", out var pactReward));
            Assert.Equal("SomePact", pactReward.PactID);
            // TradeA only has a pact reward, so the tag reward lookup fails for it.
            Assert.False(repository.TryGetTagReward("TradeA", out _));
            Assert.True(repository.TryGetTagReward("TradeB", out var tagReward));
            Assert.Equal(2, tagReward.Count);
            Assert.False(repository.HasReward("Unknown"));
            // Spawn candidates are filtered by both object type and rarity. The Rare pact trade is
            // found under Rare and not under Common.
            Assert.Equal(new[] { pactTrade }, repository.GetSpawnCandidates(TradeObjectType.TradePact, Rarity.Rare));
            Assert.Empty(repository.GetSpawnCandidates(TradeObjectType.TradePact, Rarity.Common));
        }

        // A copy of a tribute demand (a quest takes one of its template) raises its own goal only.
        [Fact]
        public void TributeDemandCopy_RaisesItsOwnGoalAndNotTheTemplates()
        {
            var template = new Items.IDemands.TributeDemand(null, new Items.ValueCountSettings.TagCount("Cash", 3));
            // The copy is made before any change, and only the copy's goal is raised afterwards.
            var copy = template.Clone();

            copy.SetGoalCount(6);

            // The template still reports the goal it was built with, 3.
            Assert.Equal(3, template.GetGoalCount());
            Assert.Equal(6, copy.GetGoalCount());
        }

        [Fact]
        public void UniqueObjectIDs_MapSafeIDsToTheirHarvestableAndPatron()
        {
            // The safe ID listed for Beelzebub in Patrons.SAFE maps to Safe3.
            Assert.Equal(HarvestableType.Safe3, UniqueObjectIDs.TryGetHarvestableType(Patrons.SAFE[Patron.Beelzebub]));
            // An ID that is not a safe gives Undefined instead of failing.
            Assert.Equal(HarvestableType.Undefined, UniqueObjectIDs.TryGetHarvestableType("PortalOnPurchaseTag1"));
            // The safe index of "Safe3" is the same as Beelzebub's enum value.
            Assert.Equal((int)Patron.Beelzebub, UniqueObjectIDs.GetSafeIndex("Safe3"));
        }

        // Hovering one crafter and then another leaves only the second crafter's result item on show.
        [Fact]
        public void FamInfo_SetForAnotherCrafter_ShowsOnlyThatCraftersResultItem()
        {
            EngineLoop.Reset();
            // FamInfo looks up result items in ItemDB, so the database is loaded first.
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            var tags = new GameObject("ItemOwnTags");
            // The tag-view creator stays inactive until its private _itemInfo is set, so it does
            // not wake up with that field empty.
            tags.SetActive(false);
            var creator = tags.AddComponent<ItemOwnTagViewCreator>();
            SetField(creator, "_itemInfo", Wire(new GameObject("ItemInfo").AddComponent<ItemInfo>()));
            tags.SetActive(true);
            var famInfo = new GameObject("FamInfo").AddComponent<FamInfo>();
            SetField(famInfo, "_itemOwnTagViewCreator", creator);
            // Crafters left unconstructed (a real one needs the run's delivery box, buffs and save data), holding
            // only the recipe they are working on, which is all FamInfo reads.
            CrafterObject Crafter(string resultID)
            {
                // GetUninitializedObject skips every CrafterObject constructor, so all its fields
                // stay at their defaults except the switcher set below.
                var crafter = (CrafterObject)RuntimeHelpers.GetUninitializedObject(typeof(CrafterObject));
                var switcher = new CraftRecipeSwitcher(null);
                // OnGoingRecipe is set through its backing field by name. Each recipe's ID and
                // single result item use the same resultID.
                SetField(switcher, "<OnGoingRecipe>k__BackingField", new Recipe(resultID, new ItemCount(resultID, 1), new List<ValueCount>()));
                SetField(crafter, "_craftRecipeSwitcher", switcher);
                return crafter;
            }

            famInfo.SetFam(Crafter("Summon-Conveyor"));
            // The second SetFam comes straight after the first, with no step between them.
            famInfo.SetFam(Crafter("Summon-Worker"));
            // One step lets the views update before the child views are counted.
            EngineLoop.Step();

            // One child view means the first crafter's result item was removed when the second
            // crafter was set.
            Assert.Equal(1, creator.transform.childCount);
        }
    }
}
