/*
 * ConveyorObject subclass that adds no behaviour; the public constructor fixes the Splitter
 * FamType.
 */
using Cysharp.Threading.Tasks;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// <see cref="Fams.EditIfFamAdd.FamType.Splitter"/>
    /// </summary>
    public class SplitterObject : ConveyorObject
    {
        private const Fams.EditIfFamAdd.FamType TypeOfFam = Fams.EditIfFamAdd.FamType.Splitter;

        public SplitterObject(Fams.FamObjectArgs args) : base(args, Fams.EditIfFamAdd.FamType.Splitter) { }

        /// <summary>
        /// Lets subclasses such as Splitter2Object supply their own FamType to the conveyor base.
        /// </summary>
        protected SplitterObject(Fams.FamObjectArgs args, Fams.EditIfFamAdd.FamType famType)
            : base(args, famType) { }


    }
}
