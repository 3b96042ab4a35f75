/*
 * Static factories that turn a facing direction into four port types, one for each side. Each
 * factory fills a new IOPorts by casting the integers 0 to 3 to Direction4. Each side gets Input,
 * Output, a harvestable variant or None, based on how the side relates to the main direction: it
 * is the main side itself, the opposite side, or the next side in enum order. The All* factories
 * ignore the direction. These factories are reached through IOMappingDistributor.
 */
using Map.Directions;

namespace Map.MapObjects.IOPort
{
    public static class IOMapping
    {
        /// <summary>
        /// The main side and the next side in enum order are inputs, and the other two sides are
        /// outputs. For example, if main casts to 3, then (3+1)%4 = 0, so sides 3 and 0 are inputs.
        /// </summary>
        public static IOPorts MainRInOtherOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            // Relies on Direction4 values 0 to 3, because the IOPorts indexer throws for any other
            // value.
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] =
                    side == mainDirection || side == (Direction4)(((int)mainDirection + 1) % 4)
                        ? IOType.Input
                        : IOType.Output;
            }

            return result;
        }

        /// <summary>
        /// Only the main side harvests in, and only the opposite side outputs. Both remaining sides
        /// get None, which AreCompatible never pairs.
        /// </summary>
        public static IOPorts MainHarvestInBackOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                if (side == mainDirection)
                    result[side] = IOType.HarvestableInput;
                else if (side == DirectionCalc.GetOpposite(mainDirection))
                    result[side] = IOType.Output;
                else
                    result[side] = IOType.None;
            }

            return result;
        }

        /// <summary>
        /// The main side takes harvestable input, and the other three sides give plain Output, not
        /// HarvestableOutput.
        /// </summary>
        public static IOPorts MainHarvestInOtherOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = side == mainDirection
                    ? IOType.HarvestableInput
                    : IOType.Output;
            }

            return result;
        }

        /// <summary>
        /// Same shape as MainHarvestInBackOut, but the main side is a plain Input.
        /// </summary>
        public static IOPorts MainInBackOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                if (side == mainDirection)
                    result[side] = IOType.Input;
                else if (side == DirectionCalc.GetOpposite(mainDirection))
                    result[side] = IOType.Output;
                else
                    result[side] = IOType.None;
            }

            return result;
        }

        /// <summary>
        /// The main side is the only output, and the other three sides are inputs.
        /// </summary>
        public static IOPorts ThreeInMainOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = side == mainDirection ? IOType.Output : IOType.Input;
            }

            return result;
        }

        /// <summary>
        /// The side opposite main is the only input, and the other three sides output.
        /// </summary>
        public static IOPorts BackInThreeOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = DirectionCalc.GetOpposite(mainDirection) == side
                    ? IOType.Input
                    : IOType.Output;
            }

            return result;
        }

        /// <summary>
        /// The reverse of BackInThreeOut: the opposite side outputs and all other sides are inputs.
        /// </summary>
        public static IOPorts ThreeInBackOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = DirectionCalc.GetOpposite(mainDirection) == side
                    ? IOType.Output
                    : IOType.Input;
            }

            return result;
        }

        /// <summary>
        /// The main side is an input, and the other three sides output.
        /// </summary>
        public static IOPorts MainInOtherOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = side == mainDirection
                    ? IOType.Input
                    : IOType.Output;
            }

            return result;
        }

        /// <summary>
        /// Only the main side is an input, and the other sides are None.
        /// </summary>
        public static IOPorts MainIn(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = side == mainDirection
                    ? IOType.Input
                    : IOType.None;
            }

            return result;
        }

        /// <summary>
        /// Only the side opposite main outputs, and the other sides are None.
        /// </summary>
        public static IOPorts BackOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = DirectionCalc.GetOpposite(mainDirection) == side
                    ? IOType.Output
                    : IOType.None;
            }

            return result;
        }

        /// <summary>
        /// The main side is the only output, and the other sides are None.
        /// </summary>
        public static IOPorts MainOut(Direction4 mainDirection)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = side == mainDirection
                    ? IOType.Output
                    : IOType.None;
            }

            return result;
        }

        /// <summary>
        /// The direction is unused; every side is HarvestableOutput, so it can pair only with
        /// HarvestableInput ports.
        /// </summary>
        public static IOPorts AllHarvestOut(Direction4 _)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = IOType.HarvestableOutput;
            }

            return result;
        }

        /// <summary>
        /// The direction is unused, and every side is an Input.
        /// </summary>
        public static IOPorts AllIn(Direction4 _)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = IOType.Input;
            }

            return result;
        }

        /// <summary>
        /// The direction is unused, and every side is an Output.
        /// </summary>
        public static IOPorts AllOut(Direction4 _)
        {
            var result = new IOPorts();
            for (var i = 0; i < 4; i++)
            {
                var side = (Direction4)i;
                result[side] = IOType.Output;
            }

            return result;
        }
    }
}
