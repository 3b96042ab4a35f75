/*
 * Keeps created buff instances keyed by tag ID in two parallel lists, so the instance at index i
 * belongs to the ID at index i. AddInstance appends to both lists and hooks count-losing buffs
 * into the shared UpdateBuffCounter. DisposeRuntime undoes that hook, switches off any buff that
 * is still active and empties both lists.
 */
using System;
using System.Collections.Generic;
using Buff.Interface;

namespace Buff.BuffManagerHelpers
{
    public class BuffDict
    {
        private readonly List<IBuff> _buffInstances = new List<IBuff>();
        private readonly List<string> _instanceCreatedIDs = new List<string>();
        /// <summary>
        /// Finds the index of tagId in the ID list and reads the instance at the same index; an
        /// unknown ID yields null. If one ID was added twice, the first instance wins.
        /// </summary>
        public IBuff TryGetBuffInstance(string tagId)
        {
            if (!_instanceCreatedIDs.Contains(tagId))
            {
                return null;
            }
            var result = _buffInstances[_instanceCreatedIDs.IndexOf(tagId)];
            return result;
        }

        public void AddInstance(string tagId, IBuff buffInstance)
        {
            // Both lists must grow together so that their indexes stay aligned.
            _buffInstances.Add(buffInstance);
            _instanceCreatedIDs.Add(tagId);
            if (buffInstance is ILoseCount buffLoseCount)
            {
                UpdateBuffCounter.instance.RegisterBuff(buffLoseCount);
            }
        }

        public void DisposeRuntime()
        {
            var updater = UpdateBuffCounter.instance;
            foreach (var buffInstance in _buffInstances)
            {
                // Unregistering is skipped when the updater instance tests false.
                if (buffInstance is ILoseCount loseCount && updater)
                {
                    updater.UnregisterBuff(loseCount);
                }

                if (buffInstance is IActivateOverZero activateOverZero && activateOverZero.IsActive())
                {
                    // An exception from one buff is logged rather than rethrown, so the remaining
                    // buffs are still inactivated and both lists are still cleared.
                    try
                    {
                        activateOverZero.Inactivate();
                    }
                    catch (Exception exception)
                    {
                        UnityEngine.Debug.LogException(exception);
                    }
                }
            }

            _buffInstances.Clear();
            _instanceCreatedIDs.Clear();
        }
        
        public bool Contains(IBuff iBuff) => _buffInstances.Contains(iBuff);
        public bool Contains(string tagId) => _instanceCreatedIDs.Contains(tagId);
    }
}
