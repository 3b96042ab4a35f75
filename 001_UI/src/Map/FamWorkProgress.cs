/*
 * Accumulates applied work across frames and reports when it reaches a float requirement. Advance
 * adds deltaTime × workSpeed to a double total and returns whether that total has reached the
 * requirement. GetNormalized gives the same total as a 0–1 fraction, and Reset zeroes it for
 * reuse.
 */
namespace Map
{
    /// <summary>
    /// Scheduler tick 間で保持する適用済み作業量。
    /// Floating Point のノルマ達成を見逃さないため作業量を double で持つ。
    /// </summary>
    public struct FamWorkProgress
    {
        private double _completedWork;

        public double CompletedWork => _completedWork;

        public bool Advance(float deltaTime, float workSpeed, float requiredWork)
        {
            if (!IsFinite(requiredWork))
            {
                return false;
            }

            // A zero or negative requirement counts as already done, and once the requirement is
            // reached, later calls return true without adding anything.
            if (requiredWork <= 0f || _completedWork >= requiredWork)
            {
                return true;
            }

            if (deltaTime <= 0f || workSpeed <= 0f || !IsFinite(deltaTime) || !IsFinite(workSpeed))
            {
                return false;
            }

            _completedWork += (double)deltaTime * workSpeed;
            return _completedWork >= requiredWork;
        }

        public float GetNormalized(float requiredWork)
        {
            if (!IsFinite(requiredWork))
            {
                return 0f;
            }

            if (requiredWork <= 0f)
            {
                return 1f;
            }

            // Example: 3.0 done of a requirement of 4 gives 0.75; any overshoot clamps to 1.
            return UnityEngine.Mathf.Clamp01((float)(_completedWork / requiredWork));
        }

        public void Reset()
        {
            _completedWork = 0d;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
