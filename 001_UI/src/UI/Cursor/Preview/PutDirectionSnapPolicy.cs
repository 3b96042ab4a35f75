/*
 * Decides how a craftable fam being placed should be turned so one of its ports lines up with a
 * neighbouring conveyor, transporter or worker. Each rule states which neighbour types it matches
 * and which IO type the placing fam needs at the port. Its position in PRIORITIZED_RULES gives its
 * priority. TryGetSnapFacingDirection combines these to pick a facing and hands the rotation
 * search to TryGetFacingDirection, which reads each candidate facing's ports through
 * IOMappingDistributor.
 */
using System.Collections.Generic;
using Map.Directions;
using Map.MapObjects.IOPort;

namespace UI.Cursor.Preview
{
    public static class PutDirectionSnapPolicy
    {
        /// <summary>
        /// A rule's index in this list is what GetPriority returns.
        /// </summary>
        private static readonly IReadOnlyList<PutDirectionSnapRule> PRIORITIZED_RULES = System.Array.AsReadOnly(new[]
        {
            PutDirectionSnapRule.CraftableInputFromPrioritizedTransportOutput,
            PutDirectionSnapRule.CraftableOutputToPrioritizedTransportInput,
            PutDirectionSnapRule.CraftableInputFromWorkerOutput,
        });

        public static IReadOnlyList<PutDirectionSnapRule> PrioritizedRules => PRIORITIZED_RULES;

        /// <summary>
        /// True only when the fam type is registered with a non-null object type that implements
        /// ICraftAble.
        /// </summary>
        public static bool IsCraftableFamType(Fams.EditIfFamAdd.FamType famType)
            => Fams.FamRegistry.Map.TryGetValue(famType, out var pair) &&
               pair.Object != null &&
               typeof(Map.MapObjects.PureClass.ICraftAble).IsAssignableFrom(pair.Object);

        /// <summary>
        /// Conveyors count as both transport input and transport output, transporters only as
        /// input, and transporter exits only as output. Subclasses match too, since
        /// IsAssignableFrom is used.
        /// </summary>
        public static bool IsPrioritizedTransportInputType(System.Type? mapObjectType)
        {
            if (mapObjectType == null) return false;
            return typeof(Map.MapObjects.PureClass.FamObjects.ConveyorObject).IsAssignableFrom(mapObjectType) ||
                   typeof(Map.MapObjects.PureClass.FamObjects.TransporterObject).IsAssignableFrom(mapObjectType);
        }

        public static bool IsPrioritizedTransportOutputType(System.Type? mapObjectType)
        {
            if (mapObjectType == null) return false;
            return typeof(Map.MapObjects.PureClass.FamObjects.ConveyorObject).IsAssignableFrom(mapObjectType) ||
                   typeof(Map.MapObjects.PureClass.FamObjects.TransporterExitObject).IsAssignableFrom(mapObjectType);
        }

        public static bool IsWorkerType(System.Type? mapObjectType)
            => mapObjectType != null &&
               typeof(Map.MapObjects.PureClass.FamObjects.WorkerObject).IsAssignableFrom(mapObjectType);

        /// <summary>
        /// A null neighbour never matches; otherwise the check goes by its runtime type.
        /// </summary>
        public static bool IsObjectPairMatch(PutDirectionSnapRule rule, bool placingFamIsCraftable,
            Map.MapObjects.PureClass.ConnectableObject? neighbourObject)
        {
            if (neighbourObject == null) return false;
            return IsObjectPairMatch(rule, placingFamIsCraftable, neighbourObject.GetType());
        }

        /// <summary>
        /// Every rule requires the placing fam to be craftable; unknown rules never match.
        /// </summary>
        public static bool IsObjectPairMatch(PutDirectionSnapRule rule, bool placingFamIsCraftable, System.Type? neighbourMapObjectType)
        {
            return rule switch
            {
                PutDirectionSnapRule.CraftableInputFromPrioritizedTransportOutput =>
                    placingFamIsCraftable && IsPrioritizedTransportOutputType(neighbourMapObjectType),
                PutDirectionSnapRule.CraftableOutputToPrioritizedTransportInput =>
                    placingFamIsCraftable && IsPrioritizedTransportInputType(neighbourMapObjectType),
                PutDirectionSnapRule.CraftableInputFromWorkerOutput =>
                    placingFamIsCraftable && IsWorkerType(neighbourMapObjectType),
                _ => false
            };
        }

        /// <summary>
        /// Rules not in the list get int.MaxValue, so they compare greater than every listed rule.
        /// </summary>
        public static int GetPriority(PutDirectionSnapRule rule)
        {
            for (int i = 0; i < PRIORITIZED_RULES.Count; i++)
            {
                if (PRIORITIZED_RULES[i] == rule)
                    return i;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// The port type the placing fam needs at the port direction: Input for both input rules,
        /// Output for the transport-input rule, None otherwise.
        /// </summary>
        public static IOType GetPlacingIoType(PutDirectionSnapRule rule)
        {
            return rule switch
            {
                PutDirectionSnapRule.CraftableInputFromPrioritizedTransportOutput => IOType.Input,
                PutDirectionSnapRule.CraftableOutputToPrioritizedTransportInput => IOType.Output,
                PutDirectionSnapRule.CraftableInputFromWorkerOutput => IOType.Input,
                _ => IOType.None
            };
        }

        /// <summary>
        /// Fails for an invalid or Num base facing, or for a rule without a placing IO type. For
        /// the two input rules, a port that already has the required type also fails, so those
        /// rules snap only when a turn is needed. The output rule keeps the base facing in that
        /// case. Otherwise input rules search from the opposite of the base facing and also need an
        /// Output on the opposite port, while the output rule searches from the base facing.
        /// </summary>
        public static bool TryGetSnapFacingDirection(PutDirectionSnapRule rule, IOPattern ioPattern,
            Direction4 portDirection, Direction4 baseFacingDirection, out Direction4 facingDirection)
        {
            facingDirection = Direction4.Invalid;

            if (baseFacingDirection == Direction4.Invalid || baseFacingDirection == Direction4.Num)
                return false;

            var requiredPortType = GetPlacingIoType(rule);
            if (requiredPortType == IOType.None)
                return false;

            var currentIo = IOMappingDistributor.GetIOPorts(ioPattern, baseFacingDirection);
            var currentPortType = currentIo[portDirection];
            if (RequiresIncompatibleCurrentPort(rule) && currentPortType == requiredPortType)
                return false;

            if (currentPortType == requiredPortType)
            {
                facingDirection = baseFacingDirection;
                return true;
            }

            var checkOpposite = RequiresOppositeOutput(rule);
            var checkDirection = checkOpposite
                ? DirectionCalc.GetOpposite(baseFacingDirection)
                : baseFacingDirection;

            return TryGetFacingDirection(ioPattern, portDirection, requiredPortType, checkDirection,
                out facingDirection,
                requiredOppositePortType: checkOpposite ? IOType.Output : null);
        }

        /// <summary>
        /// Tries the preferred facing rotated by 0, 1, 2 and 3 steps, or only 0 when alternatives
        /// are disallowed. It returns the first candidate with the required type at portDirection
        /// and, when requiredOppositePortType is given, that type on the opposite side. E.g. if
        /// only the facing two steps away has an Input there, that one is returned. If none match,
        /// facingDirection stays Invalid.
        /// </summary>
        public static bool TryGetFacingDirection(IOPattern ioPattern, Direction4 portDirection,
            IOType requiredPortType, Direction4 preferredFacingDirection, out Direction4 facingDirection,
            bool allowAlternativeFacingDirections = true, IOType? requiredOppositePortType = null)
        {
            facingDirection = Direction4.Invalid;

            if (portDirection == Direction4.Invalid || portDirection == Direction4.Num)
                return false;
            if (preferredFacingDirection == Direction4.Invalid || preferredFacingDirection == Direction4.Num)
                return false;
            if (requiredPortType == IOType.None || requiredPortType == IOType.Num)
                return false;

            var rotations = allowAlternativeFacingDirections ? 4 : 1;
            for (int i = 0; i < rotations; i++)
            {
                var candidateFacingDirection = DirectionCalc.Rotate(preferredFacingDirection, i);
                var candidateIo = IOMappingDistributor.GetIOPorts(ioPattern, candidateFacingDirection);

                if (candidateIo[portDirection] != requiredPortType)
                    continue;

                if (requiredOppositePortType != null &&
                    candidateIo[DirectionCalc.GetOpposite(portDirection)] != requiredOppositePortType.Value)
                    continue;

                facingDirection = candidateFacingDirection;
                return true;
            }

            return false;
        }

        private static bool RequiresIncompatibleCurrentPort(PutDirectionSnapRule rule)
            => rule == PutDirectionSnapRule.CraftableInputFromPrioritizedTransportOutput ||
               rule == PutDirectionSnapRule.CraftableInputFromWorkerOutput;

        private static bool RequiresOppositeOutput(PutDirectionSnapRule rule)
            => rule == PutDirectionSnapRule.CraftableInputFromPrioritizedTransportOutput ||
               rule == PutDirectionSnapRule.CraftableInputFromWorkerOutput;
    }
}
