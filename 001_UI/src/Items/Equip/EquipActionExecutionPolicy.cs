/*
 * Pure boolean gates that decide whether an equip action may start from the Main, Paste or Hold
 * entry point. Each returns true only when every one of its conditions holds. Main and Hold
 * require the inventory window to be selected. Paste instead requires that world input isn't
 * blocked and the game isn't pausing. All three refuse while an action is already running.
 */
namespace Items.Equip
{
    /// <summary>
    /// Main/Pasteの共通入口で行う装備行動可否を判定する。
    /// </summary>
    public static class EquipActionExecutionPolicy
    {
        public static bool CanExecuteMain(
            bool isInitialized,
            bool hasEquip,
            bool isEquipUsable,
            bool hasRequiredTarget,
            bool isInventoryWindowSelected,
            bool isActionRunning)
        {
            return isInitialized &&
                   hasEquip &&
                   isEquipUsable &&
                   hasRequiredTarget &&
                   isInventoryWindowSelected &&
                   !isActionRunning;
        }

        public static bool CanExecutePaste(
            bool isInitialized,
            bool hasEquip,
            bool isEquipUsable,
            bool hasRequiredTarget,
            bool isWorldInputBlocked,
            bool isPausing,
            bool isActionRunning)
        {
            return isInitialized &&
                   hasEquip &&
                   isEquipUsable &&
                   hasRequiredTarget &&
                   !isWorldInputBlocked &&
                   !isPausing &&
                   !isActionRunning;
        }

        public static bool CanExecuteHold(
            bool isInitialized,
            bool hasEquip,
            bool isEquipUsable,
            bool hasRequiredTarget,
            bool isInventoryWindowSelected,
            bool isActionRunning)
        {
            // Hold forwards to the Main rule unchanged, so any edit to CanExecuteMain changes Hold
            // as well; Hold needs its own body if the two must differ.
            return CanExecuteMain(
                isInitialized,
                hasEquip,
                isEquipUsable,
                hasRequiredTarget,
                isInventoryWindowSelected,
                isActionRunning);
        }
    }
}
