/*
 * A value type with one port type per side, plus an indexer that reads or writes the field for a
 * given Direction4. Because it is a struct, changing a copy leaves the original untouched.
 */
using Map.Directions;
using System;

namespace Map.MapObjects.IOPort
{
    public struct IOPorts
    {
        public IOType east;
        public IOType south;
        public IOType west;
        public IOType north;

        /// <summary>
        /// Both accessors throw ArgumentOutOfRangeException for any value outside the four named
        /// directions, for example an integer cast past the enum.
        /// </summary>
        public IOType this[Direction4 direction]
        {
            get => direction switch
            {
                Direction4.East => east,
                Direction4.South => south,
                Direction4.West => west,
                Direction4.North => north,
                var _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null)
            };
            set
            {
                switch (direction)
                {
                    case Direction4.East:
                        east = value;
                        break;
                    case Direction4.South:
                        south = value;
                        break;
                    case Direction4.West:
                        west = value;
                        break;
                    case Direction4.North:
                        north = value;
                        break;
                    default: throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
                }
            }
        }
    }
}
