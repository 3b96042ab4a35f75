/*
 * Throttles a repeated action by real time. IsReady returns true, and stamps the caller's field
 * with the current time, only when at least interval seconds of unscaled time have passed;
 * otherwise it leaves the field unchanged.
 */
using UnityEngine;

namespace Utility
{
    public static class IntervalUtil
    {
        public static bool IsReady(ref float lastExecutionTime, float interval)
        {
            //前回実行から指定のinterval未満ならfalse
            if((Time.unscaledTime - lastExecutionTime) < interval)
            {
                return false;
            }
            else
            {
                lastExecutionTime = Time.unscaledTime;
                return true;
            }
        }
    }
}
