/*
 * Rotation input that turns the inherited put direction by the given number of clockwise steps.
 */
using UI.Cursor.Preview;
using UnityEngine;

namespace Input.PlayerAction
{
    public class PutPreviewInput : RotationInputBase
    {
        public PutPreviewInput(PutPreviewManager putPreviewManager) : base(putPreviewManager)
        {
        }

        protected override void Rotate(int clockwiseSteps)
        {
            putDirection.Rotate(clockwiseSteps);
        }
    }
}
