/*
 * Switches the player's Spine skin among four back/front and left/right names based on movement
 * input, and tells PlayerAnimationController whether the player faces back. ReceiveInput rounds
 * each axis and changes the skin only when a non-zero axis differs from the stored direction. It
 * keeps the last non-zero direction per axis, so releasing a key keeps the current skin. Start
 * binds the appearance writer and applies the front-right skin.
 */
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine.Momoko
{
    public class PlayerSkinSetter : MonoBehaviour
    {
        [SerializeField][SpineSkin] string _skinNameBackLeft = "b_l";
        [SerializeField][SpineSkin] string _skinNameBackRight = "b_r";
        [SerializeField][SpineSkin] string _skinNameFrontLeft = "f_l";
        [SerializeField][SpineSkin] string _skinNameFrontRight = "f_r";

        public string CurrentSkin { get; private set; }

        /// <summary>
        /// Last non-zero rounded input per axis. Both start at 0, so a first up input with no
        /// horizontal history gives the back-left skin, because 0 counts as left.
        /// </summary>
        int _xMoveDir;
        int _zMoveDir;

        // Cache: 頻繁に呼ばれる関数とコンポーネント
        private SkeletonAnimation _skeletonAnimation;
        private PlayerAnimationController _anim;
        private SpinePresentationWriter _appearance;


        private void Start()
        {
            _skeletonAnimation = GetComponent<SkeletonAnimation>();
            _anim = GetComponent<PlayerAnimationController>();
            _appearance = _skeletonAnimation.Actor.Presentation.Bind(
                SpinePresentationChannel.Appearance);
            CurrentSkin = _skinNameFrontRight;
            SetSkin();
        }

        public void ReceiveInput(Vector2 inputValue)
        {
            // Rounded to the nearest int, e.g. 0.6 becomes 1 and -0.4 becomes 0; a 0 leaves the
            // stored direction as it was.
            var rawX = Mathf.RoundToInt(inputValue.x);
            if (rawX != 0 && rawX != _xMoveDir)
            {
                // The skin is updated before _xMoveDir is stored, which is why the new x is passed
                // in explicitly.
                SetSkinByDirection(rawX, _zMoveDir);
            }

            if (rawX != 0)
            {
                _xMoveDir = rawX;
            }

            var rowY = Mathf.RoundToInt(inputValue.y);
            if (rowY != 0 && rowY != _zMoveDir)
            {
                // Uses _xMoveDir, already updated above, so a diagonal input applies both axes.
                SetSkinByDirection(_xMoveDir, rowY);
            }

            if (rowY != 0)
            {
                _zMoveDir = rowY;
            }
        }

        private void SetSkinByDirection(int x, int z)
        {
            var skinName = GetSkinName(x, z);
            CurrentSkin = skinName;
            SetSkin();
        }

        private void SetSkin()
        {
            _appearance.SetSkin(CurrentSkin, true);
        }

        /// <summary>
        /// Positive z means back and positive x means right, while zero or negative counts as front
        /// or left. This also sets IsBack on the controller, so its f/ or b/ prefix follows the
        /// skin.
        /// </summary>
        private string GetSkinName(int x, int z)
        {
            var isPlusX = x > 0;
            var isPlusZ = z > 0;
            
            _anim.SetIsBack(isPlusZ);

            if (isPlusZ)
            {
                if (!isPlusX)
                {
                    return _skinNameBackLeft;
                }

                return _skinNameBackRight;
            }

            if (!isPlusX)
            {
                return _skinNameFrontLeft;
            }

            return _skinNameFrontRight;
        }
    }
}
