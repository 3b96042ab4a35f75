// Stand-in for Utage (visual-novel engine): UI managers (status with change event, backlog, message window flags); nothing is drawn.
using UnityEngine;
using UnityEngine.Events;

namespace Utage
{
    /// <summary>
    /// Only Status holds state. A new value raises OnChangeStatus, tapping back returns Backlog to
    /// Default, and the message window counts as shown in Default and Scenario.
    /// </summary>
    public abstract class AdvUiManager : MonoBehaviour
    {
        public enum UiStatus { Default, Backlog, Scenario }

        public UnityEvent OnChangeStatus = new UnityEvent();
        private UiStatus status = UiStatus.Default;

        public UiStatus Status
        {
            get => status;
            set
            {
                if (status == value) return;
                status = value;
                OnChangeStatus.Invoke();
            }
        }
    }

    public class AdvUguiBacklogManager : MonoBehaviour
    {
        public bool UseConfiguredInput { get; set; }

        // Tapping back closes the backlog and returns the UI to its default status.
        public void OnTapBack()
        {
            var ui = GetComponentInParent<AdvUiManager>();
            if (ui && ui.Status == AdvUiManager.UiStatus.Backlog) ui.Status = AdvUiManager.UiStatus.Default;
        }
    }

    public class AdvUguiManager : AdvUiManager
    {
        [SerializeField] private AdvUguiBacklogManager backLog;

        public bool UseConfiguredInput { get; set; }

        public bool IsShowingMessageWindow => Status == UiStatus.Default || Status == UiStatus.Scenario;

        public AdvUguiBacklogManager CurrentBacklog
        {
            get
            {
                if (!backLog) backLog = GetComponentInChildren<AdvUguiBacklogManager>(true);
                if (!backLog) backLog = gameObject.AddComponent<AdvUguiBacklogManager>();
                return backLog;
            }
        }
    }
}
