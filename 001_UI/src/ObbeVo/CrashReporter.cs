/*
 * A Unity component whose Start reads the crash report folder path from CrashReporting.
 */
using UnityEngine;
using UnityEngine.Windows;

namespace ObbeVo
{
    public class CrashReporter : MonoBehaviour
    {
        private void Start()
        {
            var reportFolder = CrashReporting.crashReportFolder;
        }
    }
}
