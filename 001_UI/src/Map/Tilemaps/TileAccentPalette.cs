/*
 * Turns accent sprites into runtime Tile objects and shares each Tile among every palette that
 * uses the same sprite. Sharing works through a static dictionary keyed by sprite, and each entry
 * counts how many palettes hold it. The constructor checks every option first, then finds or
 * creates an entry per option and raises its count. GetOption hands out the shared Tile by index.
 * Dispose lowers each count once and destroys a Tile when its count reaches zero. Each palette
 * must be disposed, or its tiles stay in the static cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Map.Tilemaps
{
    public sealed class TileAccentPalette : IDisposable
    {
        /// <summary>
        /// Static, so the cache spans every palette; an entry leaves it only when the last palette
        /// holding it is disposed.
        /// </summary>
        private static readonly Dictionary<Sprite, Entry> SHARED_TILES = new();

        private readonly Entry[] _entries;
        private bool _isDisposed;

        public int Count => _entries.Length;

        public TileAccentPalette(Sprite[] options)
        {
            if (options == null || options.Length == 0)
            {
                throw new ArgumentException("Accent sprite options must be non-empty.", nameof(options));
            }
            // All options are checked before any count changes, so a throw here leaves the shared
            // counts untouched.
            for (int i = 0; i < options.Length; i++)
            {
                if (!options[i])
                {
                    throw new ArgumentException("Accent sprite options must not contain null.", nameof(options));
                }
            }
            _entries = new Entry[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                Sprite sprite = options[i];
                // A sprite listed twice is counted twice and stored twice in _entries, and Dispose
                // decrements it twice, so the count still balances.
                if (!SHARED_TILES.TryGetValue(sprite, out Entry entry))
                {
                    entry = new Entry(sprite);
                    SHARED_TILES.Add(sprite, entry);
                }
                entry.References++;
                _entries[i] = entry;
            }
        }

        /// <summary>
        /// No bounds check; index must be in 0..Count-1.
        /// </summary>
        public Tile GetOption(int index) => _entries[index].Tile;

        public void Dispose()
        {
            // Without this guard, a second Dispose would lower counts still held by other
            // palettes.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            foreach (var entry in _entries)
            {
                // Pre-decrement: with two palettes sharing a sprite, the first Dispose takes the
                // count 2→1 and skips, and the second takes it 1→0, then removes and destroys the
                // Tile.
                if (--entry.References != 0)
                {
                    continue;
                }
                SHARED_TILES.Remove(entry.Sprite);
                // Object.Destroy is not allowed outside play mode, so DestroyImmediate is used
                // there.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(entry.Tile);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(entry.Tile);
                }
            }
        }

        private sealed class Entry
        {
            public Sprite Sprite { get; }
            public Tile Tile { get; }
            public int References { get; set; }

            public Entry(Sprite sprite)
            {
                Sprite = sprite;
                Tile = ScriptableObject.CreateInstance<Tile>();
                Tile.name = sprite.name + " Accent";
                // DontSave keeps this runtime Tile from being saved with the scene or asset.
                Tile.hideFlags = HideFlags.DontSave;
                Tile.sprite = sprite;
                // No lock flags, so the color and transform set per cell on a Tilemap apply to
                // this tile.
                Tile.flags = TileFlags.None;
                Tile.colliderType = Tile.ColliderType.None;
            }
        }
    }
}
