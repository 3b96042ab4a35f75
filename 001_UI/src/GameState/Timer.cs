/*
 * Tracks elapsed play time against WinCondition's time limit and formats the remaining time as
 * MM:SS for GameStateUIManager. UpdateElapsedTime advances the clock. UpdateTimerText blinks the
 * timer colour in the last minute and rewrites the text only after at least one accumulated
 * second. SetRemainingTime jumps the clock and refreshes the text at once.
 */
using System.Text;
using UI;
using UnityEngine;
using Utility.ZALRALIAApp;

namespace GameState
{
    public class Timer
    {
        private const float WarningTime = 60f;
        private readonly GameStateUIManager _uiManager;
        private readonly WinCondition _winCondition;

        public float ElapsedGameTime { get; private set; }
        public bool HasTimerStarted { get; private set; }

        /// <summary>
        /// Delta time accumulated since the last text refresh; it is reset to 0 whenever the text
        /// is written.
        /// </summary>
        private float _lapseTime;

        public Timer(GameStateUIManager uiManager, WinCondition winCondition)
        {
            _uiManager = uiManager;
            _winCondition = winCondition;
            ElapsedGameTime = 0f;
        }

        public void StartTimer()
        {
            HasTimerStarted = true;
        }

        public void UpdateElapsedTime(float deltaTime)
        {
            ElapsedGameTime += deltaTime;
        }

        public string GetTimerText()
        {
            var remainingTime = Mathf.Max(0f, _winCondition.GetTimeLimit() - ElapsedGameTime);
            // For example, 125.7 seconds remaining gives minutes 2 and seconds FloorToInt(5.7) =
            // 5, shown as 02:05.
            var minutes = Mathf.FloorToInt(remainingTime / 60f);
            var seconds = Mathf.FloorToInt(remainingTime % 60f);

            return new StringBuilder().AppendFormat("{0:D2}", minutes).Append(":").AppendFormat(  "{0:D2}", seconds).ToString();
        }

        private string GetTimerTextInternal(float remainingTime)
        {
            var minutes = Mathf.FloorToInt(remainingTime / 60f);
            var seconds = Mathf.FloorToInt(remainingTime % 60f);

            return new StringBuilder().AppendFormat("{0:D2}", minutes).Append(":").AppendFormat("{0:D2}", seconds).ToString();
        }

        public float GetRemainingTime()
        {
            return Mathf.Max(0f, _winCondition.GetTimeLimit() - ElapsedGameTime);
        }

        public void SetRemainingTime(float remainingTime)
        {
            // Clamped to 0 through the limit, so with an 1800 limit a request of 2000 sets elapsed
            // to 0 and a request of -5 sets it to 1800.
            remainingTime = Mathf.Clamp(remainingTime, 0f, _winCondition.GetTimeLimit());
            ElapsedGameTime = _winCondition.GetTimeLimit() - remainingTime;
            _lapseTime = 0f;
            _uiManager.SetTimerText(GetTimerTextInternal(remainingTime));
        }

        public void UpdateTimerText()
        {
            UpdateTimerText(Time.deltaTime, Time.time);
        }

        public void UpdateTimerText(float deltaTime, float animationTime)
        {
            var headerColor = ZALRALIAColors.HEADER_COLOR;
            var remainingTime = GetRemainingTime();

            // Blinks only above 0 and under 60 seconds; PingPong moves t from 0 to 1 and back
            // every two seconds, fading between red and the header colour.
            if (remainingTime > 0f && remainingTime < WarningTime)
            {
                var t = Mathf.PingPong(animationTime, 1f);
                _uiManager.SetTimerColor(Color.Lerp(ZALRALIAColors.RED_COLOR, headerColor, t));
            }
            else
            {
                _uiManager.SetTimerColor(headerColor);
            }

            _lapseTime += deltaTime;
            // Until a full second has accumulated, the old text stays, though the colour above
            // still updates on every call.
            if (_lapseTime < 1f)
            {
                return;
            }

            _uiManager.SetTimerText(GetTimerTextInternal(remainingTime));
            _lapseTime = 0f;
        }
    }
}
