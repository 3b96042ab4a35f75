/*
 * Shows one buff in a selectable cell. SetBuff stores the buff, then fills the count text, icon
 * sprite, frame tint and tag tooltip from the buff's tag ID. The tooltip starts hidden in Start.
 */
using UnityEngine;
using UnityEngine.UI;
using Items.Tag;
using UI.Information;
using UI.SelectableWindow.Cell;
using Utility.StringFormatter;

namespace UI.SelectableWindow.Cell
{
    public class BuffCellComponents : CellComponents
    {
        private void Start()
        {
            _tagInfo.gameObject.SetActive(false);
        }

        [SerializeField] private Image _frame;
        [SerializeField] private TagInfo _tagInfo;
        private Buff.Interface.IBuff _buff;
        public void SetBuff(Buff.Interface.IBuff buff)
        {
            _buff = buff;
            // RefreshCountText and RefreshSprite do nothing while _buff is null, so _buff must be
            // assigned first. After RemoveBuff, later count refreshes do nothing and the cell
            // keeps its last visuals.
            RefreshCountText(buff.GetCurrentBuffCount());
            RefreshSprite();
            SetFrameColor();
            SetTagInfo();
        }

        public void RemoveBuff()
        {
            _buff = null;
        }
        
        private void SetFrameColor()
        {
            if (_buff != null)
            {
                // Buff and Relic tags keep a white frame, while Debuff and DebuffRelic tags get
                // the deep red colour. Any other tag type throws ArgumentOutOfRangeException, so a
                // new tag type needs a case here before it can be shown.
                Color color = TagParamGetter.GetType(_buff.GetTagID()) switch
                {
                    ItemTag.Type.Buff => Color.white,
                    ItemTag.Type.Relic => Color.white,
                    ItemTag.Type.Debuff => Utility.ZALRALIAApp.ZALRALIAColors.DEEP_RED_COLOR,
                    ItemTag.Type.DebuffRelic => Utility.ZALRALIAApp.ZALRALIAColors.DEEP_RED_COLOR,
                    _ => throw new System.ArgumentOutOfRangeException()
                };

                _frame.color = color;
            }
        }

        private void SetTagInfo()
        {
            string tagId = _buff.GetTagID();
            _tagInfo.SetInfo(tagId);
        }
        
        /// <summary>
        /// Public so the count can change later without resetting the sprite, frame or tooltip. The
        /// number passes through NumberFormatter before it reaches the cell text.
        /// </summary>
        public void RefreshCountText(int count)
        {
            if (_buff != null)
            {
                SetText(NumberFormatter.Format(count));
            }
        }

        private void RefreshSprite()
        {
            if (_buff != null)
            {
                Sprite buffSprite = TagParamGetter.GetSprite(_buff.GetTagID());
                SetImageSprite(buffSprite);
            }
        }
    }
}
