/*
 * Converts between the game's compass directions and vectors, and does turn arithmetic on the four
 * cardinal directions. Grid code uses the Vector2Int tables, with north as +y. World-space code
 * uses DIRECTION_VECTOR3, which lays the compass on the XZ plane with north as +Z. Rotation,
 * opposite and relative-direction helpers all build on the clockwise order in DIR_ROTATE, and they
 * return Invalid (or a neutral value) for the Invalid and Num sentinels instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Map.Directions
{
    public static class DirectionCalc
    {
        /// <summary>
        /// Grid offsets for the four cardinals, with north as +y and east as +x.
        /// </summary>
        public static readonly Dictionary<Direction4, Vector2Int> DIRECTION4_VECTOR2_INT =
            new()
            {
                { Direction4.North, Vector2Int.up },
                { Direction4.East, Vector2Int.right },
                { Direction4.South, Vector2Int.down },
                { Direction4.West, Vector2Int.left },
            };

        /// <summary>
        /// Eight-way grid offsets; each diagonal is the sum of its two cardinals, for example
        /// SouthWest = (-1, -1).
        /// </summary>
        public static readonly Dictionary<Direction8, Vector2Int> DIRECTION8_VECTOR2_INT =
            new()
            {
                { Direction8.North, Vector2Int.up },
                { Direction8.NorthEast, Vector2Int.one },
                { Direction8.East, Vector2Int.right },
                { Direction8.SouthEast, new Vector2Int(1, -1) },
                { Direction8.South, Vector2Int.down },
                { Direction8.SouthWest, Vector2Int.one * -1 },
                { Direction8.West, Vector2Int.left },
                { Direction8.NorthWest, new Vector2Int(-1, 1) },
            };

        /// <summary>
        /// World-space unit vectors on the XZ plane, with north as +Z; GetDirectionFromVector and
        /// GetDestination read this table.
        /// </summary>
        public static readonly Dictionary<Direction4, Vector3> DIRECTION_VECTOR3 = new()
        {
            { Direction4.North, Vector3.forward },
            { Direction4.East, Vector3.right },
            { Direction4.South, Vector3.back },
            { Direction4.West, Vector3.left },
        };

        /// <summary>
        /// Clockwise order starting at North. Rotate and GetClockwiseSteps both depend on an index
        /// step of +1 being a quarter turn clockwise.
        /// </summary>
        private static readonly Direction4[] DIR_ROTATE =
        {
            Direction4.North,
            Direction4.East,
            Direction4.South,
            Direction4.West,
        };

        private static readonly Dictionary<Direction4, Direction4> OPPOSITE_DIRECTIONS =
            new()
            {
                { Direction4.North, Direction4.South },
                { Direction4.East, Direction4.West },
                { Direction4.South, Direction4.North },
                { Direction4.West, Direction4.East },
            };

        /// <summary>
        /// Returns the cardinal whose world vector has the largest dot product with the input. For
        /// example, (1, 0, 0.5) scores about 0.89 for East and 0.45 for North, so the result is
        /// East. The y component never favours any direction, because every table vector has y = 0.
        /// </summary>
        public static Direction4 GetDirectionFromVector(Vector3 direction)
        {
            // A zero-length vector has no heading, so it falls back to North instead of dividing
            // by zero.
            if (direction.magnitude == 0)
            {
                return Direction4.North;
            }

            var diff = direction / direction.magnitude;

            var result = Direction4.North;
            var maxDot = float.MinValue;

            foreach (KeyValuePair<Direction4, Vector3> pair in DIRECTION_VECTOR3)
            {
                var dot = Vector3.Dot(diff, pair.Value);
                if (dot > maxDot)
                {
                    maxDot = dot;
                    result = pair.Key;
                }
            }

            return result;
        }

        public static Direction4 Rotate(Direction4 facingDir, int clockwiseSteps)
        {
            if (facingDir is (Direction4.Invalid or Direction4.Num))
            {
                return Direction4.Invalid;
            }

            // Adding the array length keeps the sum non-negative for small negative steps. For
            // example, North (0) with -1 gives (0 - 1 + 4) % 4 = 3, which is West, and West (3)
            // with +1 gives 8 % 4 = 0, which is North.
            var index =
                (Array.IndexOf(DIR_ROTATE, facingDir) + clockwiseSteps + DIR_ROTATE.Length) %
                DIR_ROTATE.Length;
            return DIR_ROTATE[index];
        }

        public static Direction4 GetOpposite(this Direction4 mainDir)
        {
            if (mainDir is Direction4.Invalid or Direction4.Num)
            {
                return Direction4.Invalid;
            }

            // Only the four cardinals reach this lookup, because the sentinels are filtered out
            // above.
            return OPPOSITE_DIRECTIONS[mainDir];
        }

        //from位置からdirectionの方向にdistanceだけ離れた座標を取得する
        public static Vector3 GetDestination(Vector3 from, Direction4 direction, float distance)
        {
            // For a sentinel direction this returns the world origin, not the from position.
            if (direction is Direction4.Invalid or Direction4.Num)
            {
                return Vector3.zero;
            }

            var diff = DIRECTION_VECTOR3[direction] * distance;

            return from + diff;
        }

        //forwardDirection(自分の向いている方向)からのtargetDirectionの相対位置を計算する
        public static RelativeDirection GetRelativeDirection(
            Direction4 forwardDirection,
            Direction4 targetDirection
        )
        {
            // Stays Invalid when the target matches none of the four checks, for example when the
            // target is itself Invalid. Example: forward North and target West gives Rotate(North,
            // -1) = West, so the result is Left.
            var relativeDir = RelativeDirection.Invalid;
            if (targetDirection == forwardDirection)
            {
                relativeDir = RelativeDirection.Forward;
            }
            else if (targetDirection == GetOpposite(forwardDirection))
            {
                relativeDir = RelativeDirection.Back;
            }
            else if (targetDirection == Rotate(forwardDirection, -1))
            {
                relativeDir = RelativeDirection.Left;
            }
            else if (targetDirection == Rotate(forwardDirection, 1))
            {
                relativeDir = RelativeDirection.Right;
            }

            return relativeDir;
        }

        //goingDirectionから見たRelativeDirectionの絶対方向を取得する
        public static Direction4 GetDirection4FromRelative(
            Direction4 goingDirection,
            RelativeDirection relativeDirection
        )
        {
            // This is the inverse of GetRelativeDirection. For example, going East with Right
            // gives Rotate(East, 1) = South. Any other RelativeDirection, including Invalid,
            // throws.
            return relativeDirection switch
            {
                RelativeDirection.Forward => goingDirection,
                RelativeDirection.Right => Rotate(goingDirection, 1),
                RelativeDirection.Back => GetOpposite(goingDirection),
                RelativeDirection.Left => Rotate(goingDirection, -1),
                _ => throw new ArgumentOutOfRangeException(nameof(relativeDirection), relativeDirection, null),
            };
        }

        public static int GetClockwiseSteps(Direction4 from, Direction4 to)
        {
            if (from is (Direction4.Invalid or Direction4.Num))
            {
                return 0;
            }

            if (to is (Direction4.Invalid or Direction4.Num))
            {
                return 0;
            }

            var fromIndex = Array.IndexOf(DIR_ROTATE, from);
            var toIndex = Array.IndexOf(DIR_ROTATE, to);
            // Guards against values that are neither a sentinel nor one of the four entries in
            // DIR_ROTATE, for which IndexOf returns -1.
            if (fromIndex < 0 || toIndex < 0)
            {
                return 0;
            }

            // The result is always 0 to 3. For example, West (3) to North (0) gives (0 - 3 + 4) %
            // 4 = 1, and a single counterclockwise turn shows up as 3.
            return (toIndex - fromIndex + DIR_ROTATE.Length) % DIR_ROTATE.Length;
        }
    }
}
