/*
 * Represents the caretaker kind of crafter. It reports the Caretaker crafter kind and passes its
 * construction arguments to the crafter base along with the Caretaker fam type.
 */
using Items.Craft;

namespace Map.MapObjects.PureClass.FamObjects
{
    public class CaretakerObject : CrafterObject
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Caretaker;
        private const Items.Craft.CrafterKind CrafterKind = Items.Craft.CrafterKind.Caretaker;
        public override Items.Craft.CrafterKind GetKind() => Items.Craft.CrafterKind.Caretaker;

        public CaretakerObject(Fams.FamObjectArgs args)
            : base(args, Fams.EditIfFamAdd.FamType.Caretaker)
        {
        }
    }
}
