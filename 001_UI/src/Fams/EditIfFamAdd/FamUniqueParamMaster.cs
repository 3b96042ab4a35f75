/*
 * Holds the extra boot parameters each family type has beyond the common ones. Every type in
 * FamTypes.ALL first gets an empty holder, and then a few types receive entries such as attack
 * damage, pick-up count, carrying range and transport rate.
 */
using Fams.ParamModification;
using System.Collections.Generic;
using System.Dynamic;
using UnityEngine;

namespace Fams.EditIfFamAdd
{
    public class FamUniqueParamMaster
    {
        /// <summary>
        /// The indexer throws KeyNotFoundException for a type outside FamTypes.ALL.
        /// </summary>
        public FamUniqueParamsOnStart GetParam(FamType famType)
        {
            return _params[famType];
        }

        private Dictionary<FamType, FamUniqueParamsOnStart> _params = new();
        public FamUniqueParamMaster()
        {
            // Filling every type first lets GetParam return an empty list for types with no unique
            // params. The indexed AddStruct calls below also need these entries to exist.
            foreach (var fam in FamTypes.ALL)
            {
                _params.Add(fam, new FamUniqueParamsOnStart());
            }
            // The arguments are name, base, add and multiple. For example, Conveyor2's
            // TransportCountPerSec of 8 with add 0 and multiple 1 evaluates to (8+0)*1 = 8 before
            // clamping.
            _params[FamType.Worker].AddStruct(new FamOnBootParamStruct(FamParamName.AttackDamage, 2, 0, 1));
            _params[FamType.Transporter].AddStruct(new FamOnBootParamStruct(FamParamName.PickUpCount, 50, 0, 1));
            _params[FamType.Transporter].AddStruct(new FamOnBootParamStruct(FamParamName.CarryingRange, 10, 0, 1)); //player中心
            _params[FamType.Conveyor].AddStruct(new FamOnBootParamStruct(FamParamName.TransportCountPerSec, 2, 0, 1));
            _params[FamType.Conveyor2].AddStruct(new FamOnBootParamStruct(FamParamName.TransportCountPerSec, 8, 0, 1));
            _params[FamType.Splitter].AddStruct(new FamOnBootParamStruct(FamParamName.TransportCountPerSec, 2, 0, 1));
            _params[FamType.Splitter2].AddStruct(new FamOnBootParamStruct(FamParamName.TransportCountPerSec, 8, 0, 1));
        }
    }
}
