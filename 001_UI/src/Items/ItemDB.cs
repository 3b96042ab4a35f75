/*
 * Static catalogue of every Item asset, loaded once from the "Item" group by InitializeAsync and
 * then read through ID lookup, the shared list and the ID set. Lookups return null until loading
 * finishes. Runtime tag changes are announced through OnRuntimeTagParamsChanged, which
 * NotifyRuntimeTagParamsChanged fires.
 */
using AddressableSystems;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using R3;
namespace Items
{
    public static class ItemDB
    {

        private static readonly List<Item> LISTS = new List<Item>();
        private static readonly HashSet<string> ALL_ID = new HashSet<string>();
        // 独自IDのScriptableで使う
        private static Dictionary<String, Item> _scriptableDictionary;
        private static bool _isInitialized = false;
        private static readonly Subject<Unit> RUNTIME_TAG_PARAMS_CHANGED_SUBJECT = new();

        public static Observable<Unit> OnRuntimeTagParamsChanged => RUNTIME_TAG_PARAMS_CHANGED_SUBJECT;

        public static readonly List<string> ALL_GEMS = new() { "Jade", "Amethyst", "Cobalt", "Ruby" };

        public static string GetRandomGemID()
        {
            // Random.Range with int bounds excludes the upper bound, so the index runs from 0 to
            // 3.
            int index = UnityEngine.Random.Range(0, ALL_GEMS.Count);
            return ALL_GEMS[index];
        }

        /// <summary>
        /// Returns the live list, not a copy, and GetAllID below does the same with the ID set.
        /// </summary>
        public static List<Item> GetAll()
        {
            return LISTS;
        }
        public static HashSet<string> GetAllID()
        {
            return ALL_ID;
        }




        public static Item? GetItemByID(string itemID)
        {
            if (!_isInitialized)
            {
                return null;
            }
            return _scriptableDictionary?.GetValueOrDefault(itemID);
        }


        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // The dictionary doubles as the load guard and is set before the await, so a second
            // call during loading returns at once while lookups still return null.
            if (_scriptableDictionary != null)
            {
                return;
            }

            _scriptableDictionary = new Dictionary<string, Item>();
            // An exception or cancellation here resets the catalogue so a later call can load again.
            try
            {
                var items = await BootAssetOperation.LoadGroupAsync<Item>("Item", ct);

                foreach (var item in items)
                {
                    var id = item.itemID;
                    LISTS.Add(item);
                    // Dictionary.Add throws on a duplicate itemID, which lands in the catch and
                    // resets all three collections.
                    _scriptableDictionary.Add(id, item);
                    ALL_ID.Add(id);
                }
            }
            catch
            {
                _scriptableDictionary = null;
                LISTS.Clear();
                ALL_ID.Clear();
                throw;
            }
            _isInitialized = true;
        }


    
        /// <summary>
        /// Restores every item's runtime tags from its initial values; this does not fire the
        /// change notification.
        /// </summary>
        public static void ResetItemParams()
        {
            foreach (var item in LISTS)
            {
                item?.ResetTags();
            }
        }

        internal static void NotifyRuntimeTagParamsChanged()
        {
            RUNTIME_TAG_PARAMS_CHANGED_SUBJECT.OnNext(Unit.Default);
        }

    }
}
