/*
 * Points fam visuals toward a Direction4, either through a Spine presentation writer or by
 * rotating a transform about Y.
 */
using Map.Directions;
using Spine.Unity;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// fam 설치시 설치한 방향에 맞게 스킨을 변경해줍니다.
    /// </summary>
    public static class FamSkinSetter
    {
        public static void SetSkinByDirection(
            Direction4 mainDir,
            SpinePresentationWriter writer,
            bool directional)
        {
            // Invalid and Num are not real directions, so nothing changes for them.
            if (!writer.IsValid || mainDir is Direction4.Invalid or Direction4.Num) return;
            if (!directional)
            {
                // Without directional art only the X scale mirrors: East and South give -1, North
                // and West give 1.
                writer.SetScale(mainDir == Direction4.East || mainDir == Direction4.South ? -1 : 1, 1);
                return;
            }
            // Directional art picks a prefix where South is f, North is b, and East and West share
            // l; the flip then sets East and North to -1, so East is a mirrored l and West a plain
            // l.
            var dir = mainDir switch
            {
                Direction4.South => "f",
                Direction4.North => "b",
                _ => "l"
            };
            var flip = mainDir == Direction4.North || mainDir == Direction4.East ? -1 : 1;
            writer.SetDirection(0, dir, flip);
        }


        //? 설치한 방향에 맞게 회전시키지 않고 방향을 설정 하기
        public static void SetSkinByDirection(Direction4 mainDir, Transform rendererTransform)
        {
            if (!rendererTransform)
            {
                return;
            }
            // East maps to 0°, South to 90°, West to 180° and North to 270° around Y; any other
            // value leaves the rotation as it is.
            switch (mainDir)
            {
                case Direction4.East:
                    rendererTransform.rotation = Quaternion.Euler(0f, 0f, 0f);
                    break;
                case Direction4.South:
                    rendererTransform.rotation = Quaternion.Euler(0f, 90f, 0f);
                    break;
                case Direction4.West:
                    rendererTransform.rotation = Quaternion.Euler(0f, 180f, 0f);
                    break;
                case Direction4.North:
                    rendererTransform.rotation = Quaternion.Euler(0f, 270f, 0f);
                    break;
            }
        }
    }
}
