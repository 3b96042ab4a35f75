/*
 * On Awake, clears the button's script-added click listeners and adds one that opens the
 * serialized URL.
 */
using UnityEngine;
using UnityEngine.UI;


namespace UI.URL
{
    public class URLButton : MonoBehaviour
    {
        [SerializeField] private Button _button;

        [SerializeField] private string _url;
        

        private void Awake()
        {
            // クリック時にリンク先のサイトに飛ぶ
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() => Application.OpenURL(_url));
        }
    }
}
