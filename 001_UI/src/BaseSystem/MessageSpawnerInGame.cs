/*
 * In-game variant: its default spawn position is the cursor pointer's anchored position, so the
 * text-only SpawnText and SpawnFailedText overloads show messages at the cursor.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;

namespace BaseSystem
{
    public sealed class MessageSpawnerInGame : MessageSpawner
    {
        [SerializeField] private GameObject _cursorPointer;

        /// <summary>
        /// Throws rather than returning false, so a missing or RectTransform-less cursor pointer
        /// surfaces as an exception instead of a silent skip.
        /// </summary>
        protected override bool TryGetDefaultSpawnAnchoredPosition(out Vector2 anchoredPos)
        {
            if (!_cursorPointer
                || !_cursorPointer.TryGetComponent<RectTransform>(out var cursorRect))
            {
                throw new NullReferenceException("CursorPointer must have RectTransform.");
            }

            anchoredPos = cursorRect.anchoredPosition;
            return true;
        }
    }
}
