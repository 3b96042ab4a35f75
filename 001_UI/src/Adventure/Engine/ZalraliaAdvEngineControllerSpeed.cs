/*
 * Overrides the engine's message speed temporarily. The first change stores the original speed,
 * which ResetMessageSpeed puts back.
 */
using Utage;

namespace Adventure.Engine
{
    public partial class ZalraliaAdvEngineController
    {
        /// <summary>
        /// A value of -1 means no original speed is stored yet; once stored it is never
        /// overwritten.
        /// </summary>
        private float defaultSpeed = -1;

        public void ChangeMessageSpeed(float speed)
        {
            if (defaultSpeed < 0)
            {
                defaultSpeed = AdvEngine.Config.MessageSpeed;
            }

            AdvEngine.Config.MessageSpeed = speed;
        }

        public void ResetMessageSpeed()
        {
            if (defaultSpeed < 0)
            {
                return;
            }

            AdvEngine.Config.MessageSpeed = defaultSpeed;
        }
    }
}
