/*
 * Scene component that passes a chosen mission type to its UI controller, setting the mission
 * button before the mission itself.
 */
using UI.OfficeUI;
using UnityEngine;

namespace GameRule.SpecialMission
{
    public class SpecialMissionInitializer : MonoBehaviour
    {
        [SerializeField] private SpecialMissionUIController _uiController;

        public void SetMission(MissionType missionType)
        {
            _uiController.SetMissionButton(missionType);
            _uiController.SetMission(missionType);
        }
    }
}
