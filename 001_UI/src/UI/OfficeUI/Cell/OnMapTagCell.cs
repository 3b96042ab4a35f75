/*
 * Shows one tag on the map by setting the image to the tag's sprite and passing the same tag ID to
 * the TagInfo component for its details.
 */
using Items.Tag;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI.Cell
{
    public class OnMapTagCell : MonoBehaviour
    {
        [SerializeField] private TagInfo _tagInfo;
        [SerializeField] private Image _image;

        public void SetTagInfo(string tagID)
        {
            _image.sprite = TagParamGetter.GetSprite(tagID);
            _tagInfo.SetInfo(tagID);
        }
    }
}
