/*
 * Builds the FamParamsManager at start-up. For each type in FamTypes.ALL it creates a bundle
 * holding the three common params from FamMaster, adds that type's unique params from a fresh
 * FamUniqueParamMaster, and registers the bundle. FamMaster.Instance must already exist before
 * CreateInstance runs.
 */
using Fams.EditIfFamAdd;

namespace Fams.ParamModification
{
    public class FamParamInstanceCreator
    {
        /// <summary>
        /// 初期化で使用する、初期化するファミリー一覧
        /// </summary>
        public FamParamsManager CreateInstance()
        {
            // Constructing the manager also makes it FamParamsManager.Instance.
            var manager = new FamParamsManager();
            var uniqueParams = new FamUniqueParamMaster();

            foreach (var famType in FamTypes.ALL)
            {
                var commonParam = FamMaster.Instance.ParamsOnBoot[famType];
                var bundle = CreateCommonParams(famType, commonParam.InventoryCells, commonParam.CellCapacity, commonParam.WorkSpeedBase, commonParam.WorkSpeedAdd, commonParam.WorkSpeedMultiple);
                var uniqueParamsHolder = uniqueParams.GetParam(famType);
                var structs = uniqueParamsHolder.GetStructs();

                foreach (var param in structs)
                {
                    // A unique param with the same name as a common one would make the bundle's
                    // dictionary Add throw.
                    bundle.SetParam(new FamRuntimeParam(famType, param.paramName, param.baseValue, param.addValue, param.multipleValue));
                }

                manager.RegisterNewFam(famType, bundle);
            }

            return manager;
        }

        private FamRuntimeParamBundle CreateCommonParams(FamType famType, int inventoryCells, int cellCapacity, float workSpeedBase = 1, float workSpeedAdd = 0, float workSpeedMultiple = 0)
        {
            var bundle = new FamRuntimeParamBundle(famType);
            // InventoryCells and CellCapacity get add 0 and the default multiple 1, so each
            // evaluates to the clamped integer taken from FamMaster.
            bundle.SetParam(new FamRuntimeParam(famType, FamParamName.InventoryCells, inventoryCells, 0f));
            bundle.SetParam(new FamRuntimeParam(famType, FamParamName.CellCapacity, cellCapacity, 0f));
            bundle.SetParam(new FamRuntimeParam(famType, FamParamName.WorkSpeed, workSpeedBase, workSpeedAdd, workSpeedMultiple));
            return bundle;
        }
    }
}
