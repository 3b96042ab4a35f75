/*
 * Hides the serialized chat window on Start; it also holds a PlayerChat-to-string dictionary
 * field.
 */
using UnityEngine;
using System.Collections.Generic;

namespace UI
{
    public class MapChatController : MonoBehaviour
    {
        [SerializeField]
        private GameObject _chatWindow;

        private Dictionary<PlayerChat, string> _chatList;

        private void Start()
        {
            _chatWindow.SetActive(false);
        }
    }
}
