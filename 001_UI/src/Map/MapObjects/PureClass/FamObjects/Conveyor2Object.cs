/*
 * Represents a conveyor variant that keeps all of ConveyorObject's behaviour and only passes the
 * Conveyor2 fam type to the base constructor.
 */
namespace Map.MapObjects.PureClass.FamObjects
{
    public class Conveyor2Object : ConveyorObject
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Conveyor2;

        public Conveyor2Object(Fams.FamObjectArgs args)
            : base(args, Fams.EditIfFamAdd.FamType.Conveyor2)
        {
        }
    }
}
