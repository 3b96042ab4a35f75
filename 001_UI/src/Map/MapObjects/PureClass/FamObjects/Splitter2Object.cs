/*
 * Splitter variant that differs from SplitterObject only by the FamType it passes through
 * SplitterObject's protected constructor.
 */
using Cysharp.Threading.Tasks;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Splitter2"/>
    /// </summary>
    public class Splitter2Object : SplitterObject
    {
        /// <summary>
        /// Kept as a name for this type's FamType; the constructor passes the literal directly.
        /// </summary>
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Splitter2;

        /// <inheritdoc/>
        public Splitter2Object(Fams.FamObjectArgs args)
            : base(args, Fams.EditIfFamAdd.FamType.Splitter2) { }
    }
}
