/*
 * Builds the fixed table of common boot parameters for each family type: prefab paths for the
 * placed object and its preview, base work speed, verb name, inventory layout and I/O port
 * pattern. The constructor publishes itself as the static Instance. FamParamInstanceCreator reads
 * ParamsOnBoot[famType] for every type in FamTypes.ALL, so each of those types needs an entry here
 * or that lookup throws KeyNotFoundException.
 */
#nullable enable

using Fams.ParamModification;
using System.Collections.Generic;

namespace Fams.EditIfFamAdd
{
    public class FamMaster
    {
        /// <summary>
        /// Set only by the constructor, so code reading Instance.ParamsOnBoot must run after a
        /// FamMaster is built. Building another one replaces the instance.
        /// </summary>
        public static FamMaster Instance { get; private set; } = null!;
        public IReadOnlyDictionary<FamType, FamCommonParamsOnBoot> ParamsOnBoot { get; }

        /// <summary>
        /// The collection initializer calls Dictionary.Add, so listing one FamType twice throws
        /// during construction.
        /// </summary>
        public FamMaster()
        {
            Instance = this;
            // Where the entries pass two bare numbers after verbName, these fill inventoryCells
            // and then cellCapacity, in the same order as the named entries. For example, Conveyor
            // gets 1 cell holding 4 items. Farmer reuses the Caretaker prefabs but has a different
            // verb and I/O pattern. Conveyor2 differs from Conveyor in its prefabs, its verb and
            // its WorkSpeedMultiple of 4. FamParamInstanceCreator passes that multiple into the
            // WorkSpeed parameter as its permanent multiplier. Splitter and Splitter2 differ here
            // only in prefabs and verb. Their rate difference comes from the unique params.
            ParamsOnBoot = new Dictionary<FamType, FamCommonParamsOnBoot>()
            {
                { FamType.Worker, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/GoblinPivot.prefab", previewPath: "Assets/Prefab/Fams/GoblinPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Worker", inventoryCells: 1, cellCapacity: 100, ioPattern: Map.MapObjects.IOPort.IOPattern.MainHarvestInBackOut) },
                { FamType.Transporter, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/RavenPivot.prefab", previewPath:"Assets/Prefab/Fams/RavenPivotPreview.prefab",  WorkSpeedBase: 1.0f, verbName: "Summon-Transporter", inventoryCells: 50, cellCapacity: 1, ioPattern: Map.MapObjects.IOPort.IOPattern.MainIn) },
                { FamType.TransporterExit, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/RavenExit.prefab", previewPath: "Assets/Prefab/Fams/RavenExitPreview.prefab" ,WorkSpeedBase: 1.0f, verbName: "Summon-TransporterExit", inventoryCells: 1000, cellCapacity: 100, ioPattern: Map.MapObjects.IOPort.IOPattern.BackOut, isAlwaysReceive:true) },
                { FamType.Crafter, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/SalamanderPivot.prefab", previewPath: "Assets/Prefab/Fams/Previews/SalamanderPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Crafter", inventoryCells: 1, cellCapacity: 1, ioPattern: Map.MapObjects.IOPort.IOPattern.ThreeInMainOut) },
                { FamType.Smelter, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/SmelterPivot.prefab", previewPath: "Assets/Prefab/Fams/SmelterPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Smelter", inventoryCells: 10, cellCapacity: 1, ioPattern: Map.MapObjects.IOPort.IOPattern.MainOut) },
                { FamType.Conveyor, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/Conveyor.prefab", previewPath: "Assets/Prefab/Fams/ConveyorPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Conveyor", 1, 4, ioPattern: Map.MapObjects.IOPort.IOPattern.ThreeInBackOut, isAlwaysReceive : true) },
                { FamType.Conveyor2, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/Conveyor2.prefab", previewPath: "Assets/Prefab/Fams/Conveyor2Preview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Conveyor2", 1, 4, ioPattern: Map.MapObjects.IOPort.IOPattern.ThreeInBackOut, isAlwaysReceive : true, WorkSpeedMultiple: 4f) },
                { FamType.Summoner, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/WitchPivot.prefab", previewPath: "Assets/Prefab/Fams/Previews/WitchPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Summoner", inventoryCells: 1, cellCapacity: 1, ioPattern: Map.MapObjects.IOPort.IOPattern.ThreeInMainOut) },
                { FamType.Caretaker, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/CaretakerPivot.prefab", previewPath: "Assets/Prefab/Fams/CaretakerPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Caretaker", 10, 10, ioPattern: Map.MapObjects.IOPort.IOPattern.AllIn, isAlwaysReceive : true) },
                { FamType.Farmer, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/CaretakerPivot.prefab", previewPath: "Assets/Prefab/Fams/CaretakerPivotPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Farmer", 10, 10, ioPattern: Map.MapObjects.IOPort.IOPattern.MainHarvestInBackOut, isAlwaysReceive : true) },
                { FamType.Splitter, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/Splitter.prefab", previewPath:"Assets/Prefab/Fams/Previews/SplitterPreview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Splitter", 10, 10, ioPattern: Map.MapObjects.IOPort.IOPattern.MainInOtherOut) },
                { FamType.Splitter2, new FamCommonParamsOnBoot(pivotPath: "Assets/Prefab/Fams/Splitter2.prefab", previewPath:"Assets/Prefab/Fams/Previews/Splitter2Preview.prefab", WorkSpeedBase: 1.0f, verbName: "Summon-Splitter2", 10, 10, ioPattern: Map.MapObjects.IOPort.IOPattern.MainInOtherOut) },
            };
        }
    }
}
