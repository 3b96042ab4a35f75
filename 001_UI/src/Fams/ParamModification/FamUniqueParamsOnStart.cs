/*
 * Ordered list of boot parameter structs for one family type, filled by FamUniqueParamMaster and
 * read by FamParamInstanceCreator. GetStructs returns the live list, not a copy.
 */
using Fams.EditIfFamAdd;
using System.Collections.Generic;

namespace Fams.ParamModification
{
    public class FamUniqueParamsOnStart
    {
        public void AddStruct(FamOnBootParamStruct onBootParam)
        {
            _allParams.Add(onBootParam);
        }

        public List<FamOnBootParamStruct> GetStructs()
        {
            return _allParams;
        }

        private List<FamOnBootParamStruct> _allParams = new();
        private FamType _famType;
    }
}
