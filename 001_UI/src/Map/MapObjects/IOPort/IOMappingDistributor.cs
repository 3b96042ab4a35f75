/*
 * Chooses a port layout from an IOPattern value. GetIOPorts looks up the IOMapping factory for the
 * pattern and calls it with the main direction. A pattern with no table entry throws
 * ArgumentException instead of returning a default layout.
 */
using Map.Directions;
using System;
using System.Collections.Generic;

namespace Map.MapObjects.IOPort
{
    public static class IOMappingDistributor
    {
        /// <summary>
        /// Holds 14 entries, one per listed pattern, and is built once when the type is first used.
        /// A new IOPattern value needs an entry here, or GetIOPorts will throw for it.
        /// </summary>
        static readonly Dictionary<IOPattern, Func<Direction4, IOPorts>> MAPPING_DELEGATES = new()
        {
            { IOPattern.MainRInOtherOut, IOMapping.MainRInOtherOut },
            { IOPattern.MainHarvestInBackOut, IOMapping.MainHarvestInBackOut },
            { IOPattern.MainHarvestInOtherOut, IOMapping.MainHarvestInOtherOut },
            { IOPattern.MainInBackOut, IOMapping.MainInBackOut },
            { IOPattern.MainIn, IOMapping.MainIn },
            { IOPattern.MainOut, IOMapping.MainOut },
            { IOPattern.BackOut, IOMapping.BackOut },
            { IOPattern.ThreeInMainOut, IOMapping.ThreeInMainOut },
            { IOPattern.ThreeInBackOut, IOMapping.ThreeInBackOut },
            { IOPattern.MainInOtherOut, IOMapping.MainInOtherOut },
            { IOPattern.BackInThreeOut, IOMapping.BackInThreeOut },
            { IOPattern.AllHarvestOut, IOMapping.AllHarvestOut },
            { IOPattern.AllIn, IOMapping.AllIn },
            { IOPattern.AllOut, IOMapping.AllOut }
        };


        public static IOPorts GetIOPorts(IOPattern pattern, Direction4 mainDir)
        {
            if (MAPPING_DELEGATES.TryGetValue(pattern, out var value)) return value(mainDir);

            throw new ArgumentException("Unknown IOPattern", nameof(pattern));
        }
    }
}
