using Items.Craft;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Summoner"/>
    /// <br></br>저장된 Summoner 공간에 Unit을 소환하여 유닛을 증가시키는 오브젝트.
    /// </summary>
    public class SummonerObject : CrafterObject
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Summoner;

        private const CrafterKind CrafterKind = Items.Craft.CrafterKind.Summoner;
        /// <inheritdoc cref="CrafterKind.Summoner"/>
        public override CrafterKind GetKind() => CrafterKind.Summoner;

        /// <inheritdoc cref="CrafterObject(Fams.FamObjectArgs, Fams.EditIfFamAdd.FamType)"/>
        public SummonerObject(Fams.FamObjectArgs args) : base(args, Fams.EditIfFamAdd.FamType.Summoner) { }
    }
}
