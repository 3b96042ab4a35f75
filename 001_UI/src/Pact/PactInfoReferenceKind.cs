/*
 * Target kinds a pact info reference can point to, from pacts and items through to patrons and
 * harvestables.
 */
using BaseSystem;
using Items.Equip;
using Fams.EditIfFamAdd;

namespace Pact
{
    /// <summary> 契約情報参照の対象種別 </summary>
    public enum PactInfoReferenceKind
    {
        Pact,
        Item,
        Tag,
        Fam,
        Patron,
        Harvestable
    }
}
