/*
 * Keeps a process-wide count of background-interaction blocks, each of which can exempt one
 * transform subtree. Callers hold the IDisposable lease from AcquireBlock for as long as the block
 * should last. TipsInputPolicy's own block overrides any exemption.
 */
using System;
using System.Collections.Generic;
using UI.Tips;
using UnityEngine;

namespace UI
{
    public static class CommonUIOverlayInputPolicy
    {
        private static int _blockCount;
        private static readonly List<Transform> AllowedRoots = new List<Transform>();

        public static bool IsBackgroundInteractionBlocked => _blockCount > 0 || TipsInputPolicy.IsBlocked;

        /// <summary>
        /// Returns true for a null or destroyed owner whenever blocking is active. An owner that
        /// is, or sits under, any registered allowed root is exempt while at least one block
        /// exists.
        /// </summary>
        public static bool IsBackgroundInteractionBlockedFor(Transform owner)
        {
            if (TipsInputPolicy.IsBlocked)
            {
                return true;
            }

            if (!IsBackgroundInteractionBlocked)
            {
                return false;
            }

            if (!owner)
            {
                return true;
            }

            foreach (var allowedRoot in AllowedRoots)
            {
                if (allowedRoot && (owner == allowedRoot || owner.IsChildOf(allowedRoot)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null allowed root still counts toward the block but adds no exemption.
        /// </summary>
        public static IDisposable AcquireBlock(Transform allowedRoot = null)
        {
            _blockCount++;
            if (allowedRoot)
            {
                AllowedRoots.Add(allowedRoot);
            }
            return new BlockLease(allowedRoot);
        }

        private sealed class BlockLease : IDisposable
        {
            private readonly Transform _allowedRoot;
            private bool _isDisposed;

            public BlockLease(Transform allowedRoot)
            {
                _allowedRoot = allowedRoot;
            }

            /// <summary>
            /// The flag turns a second Dispose into a no-op, so each lease releases its count only
            /// once, and the count is floored at zero. List.Remove drops a single occurrence, so
            /// two leases with the same root each remove their own entry.
            /// </summary>
            public void Dispose()
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                AllowedRoots.Remove(_allowedRoot);
                _blockCount = Math.Max(0, _blockCount - 1);
            }
        }
    }
}
