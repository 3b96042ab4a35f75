/*
 * Crafter variant that only changes its FamType and reports CrafterKind.Farmer; ingredient intake
 * and output come from CrafterObject.
 */
using Items.Craft;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Farmer"/>
    /// <br></br>작물을 키우는 생산 오브젝트
    /// </summary>
    public class FarmerObject : CrafterObject
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Farmer;

        private const CrafterKind CrafterKind = Items.Craft.CrafterKind.Farmer;
        /// <inheritdoc cref="CrafterKind.Farmer"/>
        public override CrafterKind GetKind() => CrafterKind.Farmer;

        /// <summary>
        /// Uses CrafterObject's protected constructor so the base is set up with the Farmer
        /// FamType.
        /// </summary>
        public FarmerObject(Fams.FamObjectArgs args) : base(args, Fams.EditIfFamAdd.FamType.Farmer) { }
    }
}
