/*
 * Plays a two-page typewriter sequence on start. Page one's sprite, Japanese text and English text
 * are revealed character by character, and then the next symbol appears. After a pause, page two
 * replaces it and is revealed the same way. ShowAsync reveals each pair by raising
 * maxVisibleCharacters, three English characters for each Japanese one.
 */
using System;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObbeVo
{
    public class TMPScroller : MonoBehaviour
    {
        [SerializeField] TMP_Text _text;
        [SerializeField] TMP_Text _textEn;
        [SerializeField] TMP_Text _text2;
        [SerializeField] TMP_Text _text2En;
        [SerializeField] Image _sprite;
        [SerializeField] Image _sprite2;
        [SerializeField] NextSymbolBlinker _next;
        [SerializeField] float _delayDuration = 0.03f;
        [SerializeField] float _pageSendDuration = 2f;


        void Start()
        {
            Show().Forget();
        }

        async UniTask Show()
        {
            _sprite.gameObject.SetActive(true);
            _sprite2.gameObject.SetActive(false);
            _text2.gameObject.SetActive(false);
            _next.gameObject.SetActive(false);
            _text.gameObject.SetActive(true);
            await ShowAsync(_text, _textEn);
            _next.gameObject.SetActive(true);
            // Uses the destroy token, so destroying the object ends the sequence during the pause.
            await UniTask.Delay(TimeSpan.FromSeconds(_pageSendDuration), cancellationToken: this.GetCancellationTokenOnDestroy());
            _text.gameObject.SetActive(false);
            _next.gameObject.SetActive(false);
            _sprite.gameObject.SetActive(false);
            _sprite2.gameObject.SetActive(true);
            _text2.gameObject.SetActive(true);
            await ShowAsync(_text2, _text2En);
            _next.gameObject.SetActive(true);
        }

        // テキストを maxVisibleCharacters を (0 , 文字数 , 文字数分の待機) の回数上下させ順に見せていく
        // 英語は一旦　日本語の文字数　* 3 の数の表示を行い、その後修正する
        async UniTask ShowAsync(TMP_Text tmpText, TMP_Text tmpTextEn)
        {
            int length = tmpText.text.Length;

            int lengthEn = tmpTextEn.text.Length;
            var token = this.GetCancellationTokenOnDestroy();

            // Runs to the larger of the Japanese length and the English length divided by 3
            // (integer division). For example, 10 and 45 give 15 steps, each split into three
            // delays of _delayDuration / 3 that each advance English by one character.
            for (int i = 0; i < Mathf.Max(length, lengthEn / 3); i++)
            {
                tmpText.maxVisibleCharacters = i;
                tmpTextEn.maxVisibleCharacters = i * 3 - 2;
                await UniTask.Delay(TimeSpan.FromSeconds(_delayDuration / 3), cancellationToken: token);
                tmpTextEn.maxVisibleCharacters = i * 3 - 1;
                await UniTask.Delay(TimeSpan.FromSeconds(_delayDuration / 3), cancellationToken: token);
                tmpTextEn.maxVisibleCharacters = i * 3;
                await UniTask.Delay(TimeSpan.FromSeconds(_delayDuration / 3), cancellationToken: token);
            }

            // The loop values stop short (Japanese i up to steps - 1, English i * 3 up to 42 for
            // 45), so both are set to their full length at the end.
            tmpText.maxVisibleCharacters = length;
            tmpTextEn.maxVisibleCharacters = lengthEn;
        }
    }
}
