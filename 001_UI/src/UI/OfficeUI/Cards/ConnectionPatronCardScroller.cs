/*
 * Shows a looping carousel of patron cards built from a fixed number of slot views, cloned from a
 * preview whose scene position marks the focus. InitializeAsync must finish first: it rebuilds the
 * slots, records the unlocked patrons and loads one sprite per unlocked patron. FocusAsync then
 * either snaps to a patron or fills the slots around the current patron, tweens the content by the
 * shorter way around the loop, and refills the slots around the target. The content is then reset
 * to zero, so the refill lands the target in the same place the tween ended. Slots for locked
 * patrons are hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UI.Interaction;
using UnityEngine;

namespace UI.OfficeUI.Cards
{
    public sealed class ConnectionPatronCardScroller : MonoBehaviour
    {
        [Header("カードを横並びで配置しているRoot")]
        [SerializeField] private RectTransform _content;

        [Header("カード表示用Preview。シーン上の位置をフォーカス位置として使う")]
        [SerializeField, UIInputDisplayTemplate] private ConnectionPatronCardView _cardPreviewPrefab;

        [Header("生成するカードSlot数")]
        [SerializeField] private int _slotCount = 10;

        /// <summary>
        /// Slot i is placed at (i - _focusSlotIndex) card widths from the preview position; the
        /// focus slot shows the current patron.
        /// </summary>
        [Header("中央扱いにするSlot Index")]
        [SerializeField] private int _focusSlotIndex = 4;

        [Header("カード1枚分の移動量。旧 PlayScrollCard と同じ値")]
        [SerializeField] private float _cardLength = -640f;

        [Header("スクロール時間")]
        [SerializeField] private float _duration = 0.6f;

        private readonly List<ConnectionPatronCardView> _cardViews = new();
        /// <summary>
        /// Only unlocked patrons get an entry here.
        /// </summary>
        private readonly Dictionary<Patron, Sprite> _cardSprites = new();
        private readonly HashSet<Patron> _unlockedPatrons = new();

        /// <summary>
        /// The order of this array defines the loop order and each patron's index.
        /// </summary>
        private static readonly Patron[] ALL_PATRONS = Patrons.ALL_PATRONS.ToArray();

        /// <summary>
        /// Null until the first focus after initialization, which is always shown without
        /// animation.
        /// </summary>
        private Patron? _currentPatron;
        private bool _initialized;

        public async UniTask InitializeAsync(IReadOnlyCollection<Patron> unlockedPatrons)
        {
            if (_content == null)
            {
                Debug.LogError("Card content is not assigned.");
                return;
            }

            if (_cardPreviewPrefab == null)
            {
                Debug.LogError("Card preview prefab is not assigned.");
                return;
            }

            // The scroller is marked uninitialized during loading, so FocusAsync refuses to run
            // until the sprites are ready.
            _initialized = false;
            _currentPatron = null;

            BuildCardSlots();

            _unlockedPatrons.Clear();
            _cardSprites.Clear();

            foreach (Patron patron in unlockedPatrons)
            {
                _unlockedPatrons.Add(patron);
            }

            // Sprites are loaded one at a time in ALL_PATRONS order; if a load throws,
            // _initialized stays false.
            foreach (Patron patron in ALL_PATRONS)
            {
                if (!_unlockedPatrons.Contains(patron))
                {
                    continue;
                }

                // The address is built from the patron's numeric value.
                string address = $"card_{(int)patron}";

                _cardSprites[patron] = await AddressablesLoader
                    .LoadAssetAsync<Sprite>(address);
            }

            ResetContentPosition();

            _initialized = true;
        }

        public async UniTask FocusAsync(
            Patron targetPatron,
            bool immediate = false,
            CancellationToken cancellationToken = default)
        {
            if (!_initialized)
            {
                Debug.LogWarning("ConnectionPatronCardScroller is not initialized.");
                return;
            }

            // Focusing a locked patron is ignored with a warning and leaves the current card
            // unchanged.
            if (!_unlockedPatrons.Contains(targetPatron))
            {
                Debug.LogWarning($"Target patron is locked: {targetPatron}");
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The first focus or an immediate request fills the slots around the target with no
            // tween.
            if (_currentPatron == null || immediate)
            {
                _currentPatron = targetPatron;
                RebuildCards(targetPatron);
                ResetContentPosition();
                return;
            }

            Patron fromPatron = _currentPatron.Value;
            int moveNum = CalculateMoveNum(fromPatron, targetPatron);

            // A zero distance means the target is already the current patron.
            if (moveNum == 0)
            {
                ResetContentPosition();
                return;
            }

            // The slots are filled around the current patron before moving, so the starting view
            // matches what is shown.
            RebuildCards(fromPatron);
            ResetContentPosition();

            try
            {
                await PlayScrollCardLikeAsync(moveNum, cancellationToken);

                // If cancelled after the tween, the current patron stays the old one.
                cancellationToken.ThrowIfCancellationRequested();

                _currentPatron = targetPatron;
                RebuildCards(targetPatron);
            }
            finally
            {
                // On completion or cancellation, the content returns to zero; after a cancel, the
                // slots still hold the old patron's cards, so it is centered again.
                ResetContentPosition();
            }
        }

        private void BuildCardSlots()
        {
            if (_content == null)
            {
                Debug.LogError("Card content is not assigned.");
                return;
            }

            if (_cardPreviewPrefab == null)
            {
                Debug.LogError("Card preview prefab is not assigned.");
                return;
            }

            // The preview's anchors, pivot, size, scale and position are copied to every slot, so
            // the clones line up with it.
            RectTransform previewRect = _cardPreviewPrefab.transform as RectTransform;

            if (previewRect == null)
            {
                Debug.LogError("Card preview prefab must have RectTransform.");
                return;
            }

            Vector2 previewAnchoredPosition = previewRect.anchoredPosition;
            Vector3 previewScale = previewRect.localScale;
            Vector2 previewSizeDelta = previewRect.sizeDelta;
            Vector2 previewAnchorMin = previewRect.anchorMin;
            Vector2 previewAnchorMax = previewRect.anchorMax;
            Vector2 previewPivot = previewRect.pivot;

            // Children are removed back to front, keeping the preview.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Transform child = _content.GetChild(i);

                if (child == _cardPreviewPrefab.transform)
                {
                    continue;
                }

                Destroy(child.gameObject);
            }

            _cardViews.Clear();

            for (int i = 0; i < _slotCount; i++)
            {
                ConnectionPatronCardView cardView = UIInputFactory
                    .CreateDisplay(_cardPreviewPrefab, _content, false);

                cardView.name = $"CardSlot_{i:00}";

                RectTransform cardRect = cardView.transform as RectTransform;

                if (cardRect != null)
                {
                    cardRect.anchorMin = previewAnchorMin;
                    cardRect.anchorMax = previewAnchorMax;
                    cardRect.pivot = previewPivot;
                    cardRect.sizeDelta = previewSizeDelta;
                    cardRect.localScale = previewScale;

                    // With focus 4 and a card length of 640, slot 0 is at -2560, slot 4 at the
                    // preview and slot 9 at +3200 from the preview position.
                    int offsetIndex = i - _focusSlotIndex;

                    cardRect.anchoredPosition =
                        previewAnchoredPosition + new Vector2(offsetIndex * Mathf.Abs(_cardLength), 0f);
                }

                cardView.gameObject.SetActive(true);
                _cardViews.Add(cardView);
            }

            // The preview itself is hidden; the clones were activated explicitly above.
            _cardPreviewPrefab.gameObject.SetActive(false);
        }

        private async UniTask PlayScrollCardLikeAsync(int moveNum, CancellationToken cancellationToken)
        {
            Vector2 startPos = _content.anchoredPosition;
            // A move of 2 gives -1280, sliding slot 6 into the focus position, and slot 6 shows
            // the patron two steps ahead.
            float moveLength = _cardLength * moveNum;
            Vector2 endPos = new Vector2(startPos.x + moveLength, startPos.y);

            await Utility.ZalraliaTweenRunner.RunAsync(
                _content,
                cancellationToken,
                () => _content
                    .DOAnchorPos(endPos, _duration)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true)
                    .SetLink(_content.gameObject, LinkBehaviour.KillOnDisable));
        }

        private void RebuildCards(Patron centerPatron)
        {
            int centerIndex = GetPatronIndex(centerPatron);

            for (int i = 0; i < _cardViews.Count; i++)
            {
                int offsetIndex = i - _focusSlotIndex;
                // Each slot shows the patron at the center index plus its offset, wrapped around
                // the loop.
                Patron patron = GetLoopedPatron(centerIndex + offsetIndex);

                bool unlocked = _unlockedPatrons.Contains(patron);

                // Locked patrons and patrons without a loaded sprite get a null sprite; the
                // unlocked flag decides visibility.
                Sprite sprite = unlocked && _cardSprites.TryGetValue(patron, out Sprite loadedSprite)
                    ? loadedSprite
                    : null;

                _cardViews[i].Set(sprite, unlocked);
            }
        }

        private int CalculateMoveNum(Patron from, Patron to)
        {
            int fromIndex = GetPatronIndex(from);
            int toIndex = GetPatronIndex(to);
            // Gives the shorter signed distance around the loop: with 10 patrons, going from 1 to
            // 8 gives 7, which becomes -3; going from 8 to 1 gives -7, which becomes +3. A
            // distance of exactly half the loop always ends up positive, so -5 becomes +5.
            int diff = toIndex - fromIndex;
            int count = ALL_PATRONS.Length;

            if (diff * 2 <= -count)
            {
                diff += count;
            }
            else if (diff > count / 2)
            {
                diff -= count;
            }

            return diff;
        }

        private Patron GetLoopedPatron(int index)
        {
            int count = ALL_PATRONS.Length;
            // The extra + count keeps negative indices in range: with 10 patrons, -3 % 10 = -3,
            // and (-3 + 10) % 10 = 7.
            int loopedIndex = ((index % count) + count) % count;

            return ALL_PATRONS[loopedIndex];
        }

        private int GetPatronIndex(Patron patron)
        {
            for (int i = 0; i < ALL_PATRONS.Length; i++)
            {
                if (ALL_PATRONS[i] == patron)
                {
                    return i;
                }
            }

            // A patron missing from ALL_PATRONS throws instead of returning an index.
            throw new ArgumentOutOfRangeException(nameof(patron), patron, null);
        }

        private void ResetContentPosition()
        {
            // Slot positions are relative to the content, so zero puts the focus slot at the
            // preview position.
            _content.anchoredPosition = Vector2.zero;
        }
    }
}
