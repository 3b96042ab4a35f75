/*
 * Decides whether placing a fam onto an existing map object may replace it and, if so, whether the
 * transport on that conveyor is kept or discarded. GetMode holds the type rules, and
 * GetPlacementMode adds a same-type overwrite switch on top of them. The Can methods reduce each
 * result to yes or no.
 */
using Fams;
using Fams.EditIfFamAdd;
using Map.MapObjects.PureClass;

namespace Fams
{
    public static class ConveyorReplacementPolicy
    {
        public static ConveyorReplacementMode GetMode(FamType placingFamType, MapObject targetMapObject)
        {
            // Targets that are not a FamObject, null included, are denied because the is test
            // fails.
            return targetMapObject is FamObject targetFamObject
                ? GetMode(placingFamType, targetFamObject.GetFamType())
                : ConveyorReplacementMode.Denied;
        }

        public static ConveyorReplacementMode GetPlacementMode(
            FamType placingFamType,
            MapObject targetMapObject,
            bool allowSameTypeConveyorOverwrite)
        {
            var mode = GetMode(placingFamType, targetMapObject);
            if (mode == ConveyorReplacementMode.Denied)
            {
                return mode;
            }

            // With the switch off, a conveyor placed over the same conveyor type is denied. For
            // example, Conveyor over Conveyor is denied, but Conveyor over Conveyor2 or Splitter
            // over Splitter still keeps GetMode's result.
            return !allowSameTypeConveyorOverwrite && IsSameTypeConveyorReplacement(placingFamType, targetMapObject)
                ? ConveyorReplacementMode.Denied
                : mode;
        }

        public static ConveyorReplacementMode GetMode(FamType placingFamType, FamType targetFamType)
        {
            // Only conveyors and splitters can be replaced, so anything placed over a Worker, for
            // example, is denied.
            if (!IsConveyorLike(targetFamType))
            {
                return ConveyorReplacementMode.Denied;
            }

            // A plain conveyor of either level may not overwrite a splitter, while a splitter may
            // overwrite a conveyor.
            if (IsConveyorRoot(placingFamType) && IsSplitter(targetFamType))
            {
                return ConveyorReplacementMode.Denied;
            }

            // Placing a conveyor or splitter keeps the transport on the tile, as with Splitter
            // over Conveyor. Any other fam, such as Worker over Conveyor, discards it.
            return IsConveyorLike(placingFamType)
                ? ConveyorReplacementMode.ReplaceAndPreserveTransport
                : ConveyorReplacementMode.ReplaceAndDiscardTransport;
        }

        public static bool CanReplace(FamType placingFamType, MapObject targetMapObject)
        {
            return GetMode(placingFamType, targetMapObject) != ConveyorReplacementMode.Denied;
        }

        public static bool CanReplaceForPlacement(
            FamType placingFamType,
            MapObject targetMapObject,
            bool allowSameTypeConveyorOverwrite)
        {
            return GetPlacementMode(placingFamType, targetMapObject, allowSameTypeConveyorOverwrite) != ConveyorReplacementMode.Denied;
        }

        private static bool IsSameTypeConveyorReplacement(FamType placingFamType, MapObject targetMapObject)
        {
            // Only Conveyor and Conveyor2 count here, so splitter over splitter is never treated
            // as a same-type overwrite.
            return targetMapObject is FamObject targetFamObject
                && IsConveyorRoot(placingFamType)
                && placingFamType == targetFamObject.GetFamType();
        }

        private static bool IsConveyorLike(FamType famType)
        {
            return famType == FamType.Conveyor
                || famType == FamType.Conveyor2
                || famType == FamType.Splitter
                || famType == FamType.Splitter2;
        }

        private static bool IsConveyorRoot(FamType famType)
        {
            return famType == FamType.Conveyor || famType == FamType.Conveyor2;
        }

        private static bool IsSplitter(FamType famType)
        {
            return famType == FamType.Splitter || famType == FamType.Splitter2;
        }
    }
}
