// Own namespace leaves that the game's files use as qualifiers (e.g. StaticStateHolders.CurrentDifficulty) without importing them.
global using StaticStateHolders = GameState.StaticStateHolders;
global using SpecialMission = GameRule.SpecialMission;
global using EditIfFamAdd = Fams.EditIfFamAdd;
global using Biome = Map.Biome;
global using PlayerAction = Input.PlayerAction;
global using GridManagerHelpers = Map.GridManagerHelpers;
global using ISelectableWindows = UI.SelectableWindow.ISelectableWindows;
global using IOPort = Map.MapObjects.IOPort;
global using HarvestableManagerHelper = Harvestable.HarvestableManagerHelper;
global using OrderManagerHelpers = Items.Orders.OrderManagerHelpers;
global using PactPoolHelpers = Pact.PactPoolHelpers;
global using UIAction = Input.UIAction;
