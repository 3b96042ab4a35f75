/*
 * Shows long-press progress on a checkbox made of two groups of images, check marks and delete
 * marks. SetNewState picks which group is visible and clears its fill. Report then fills that
 * group's images one after another as progress rises from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// 放棄意思用チェックボックスのUI変更を管理する
    /// IProgress(float) を使い、長押しの進捗率を受け取って表示を更新する
    /// </summary>
    public class CheckBoxController : MonoBehaviour, System.IProgress<float>
    {
        /// <summary>
        /// Exposed through ConfirmHoldSeconds; this class does not use it itself.
        /// </summary>
        [SerializeField] private float _confirmHoldSeconds = 1.2f;
        [SerializeField] private Image[] _imageCheck;
        [SerializeField] private Image[] _imageDelete;
        [SerializeField] private Image _imageBox;

        /// <summary>
        /// チェックボックスの現在の状態
        /// true : 放棄する
        /// false: 続ける
        /// </summary>
        public bool CurrentState { get; private set; }

        /// <summary>
        /// 状態変更までに必要な長押し時間
        /// </summary>
        public float ConfirmHoldSeconds => _confirmHoldSeconds;

        /// <summary>
        /// チェックボックスの切り替え
        /// </summary>
        /// <param name="newState">チェックボックスの状態</param>
        public void SetNewState(bool newState)
        {
            // Repeating the current state changes nothing, so the fill in progress is kept.
            if (CurrentState == newState) return;

            // 状態により不要な表示を削除
            foreach (var deleteMark in _imageDelete)
            {
                // Turning on enables and empties the delete marks; turning off leaves their fill
                // unchanged.
                deleteMark.enabled = newState;
                if (newState) deleteMark.fillAmount = 0;
            }
            foreach (var checkMark in _imageCheck)
            {
                checkMark.enabled = !newState;
                if (!newState) checkMark.fillAmount = 0;
            }
            CurrentState = newState;
        }

        /// <summary>
        /// 進捗に従って演出を更新
        /// 進捗を各画像に均等に割り振って塗りつぶす
        /// </summary>
        /// <param name="progress">絵の表示割合</param>
        public void Report(float progress)
        {
            // 放棄を取り消す場合は、削除マークを使う
            var healthPoint = CurrentState ? _imageDelete : _imageCheck;

            // 1,0 に一致もしくは超過した場合はその値を代入
            if (progress <= 0 || progress >= 1)
            {
                // Out-of-range or final values set every image in the group to fully filled or
                // empty.
                float resultAmount = progress >= 1 ? 1 : 0;
                foreach (Image image in healthPoint)
                {
                    image.fillAmount = resultAmount;
                }
                return;
            }

            // 画像数に応じて進捗を配分する
            int marksLength = healthPoint.Length;
            // Example: 3 images and progress 0.5 give 1.5, so image index 1 is filled to 0.5;
            // earlier images are not touched by this call.
            float newProgress = progress * marksLength;

            // FloorToIntで配列番号と中の塗り割合を計算
            int updateIndex = Mathf.FloorToInt(newProgress);
            float transitionRatio = newProgress % 1;
            healthPoint[updateIndex].fillAmount = transitionRatio;
        }
    }
}
