/*
 * Turns changes in the map's connectable dictionary into connection updates. An added object gets
 * a subscription that refreshes its local links whenever its direction changes, and then gets one
 * refresh at once. A replaced object first loses all its links before its address is refreshed. A
 * removal refreshes the links around the emptied address.
 */
using System;
using Cysharp.Threading.Tasks;
using Map.Directions;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass;
using ObservableCollections;
using R3;
using UnityEngine;

namespace Map.MapObjects.IOPort.ConnectionManagerHelpers
{
    public class IOConnectionEventHandler
    {
        public IOConnectionEventHandler(MapObjectDictionary mapObjects, IOConnectionUpdater connectionUpdater)
        {
            mapObjects.ConnectableDic.ObserveDictionaryAdd().SubscribeAwait(async (addEvent, ct) =>
            {
                // The key is captured here, so later direction changes always refresh the address
                // where the object was added.
                var globalAddress = addEvent.Key;
                addEvent.Value.OnDirectionChanged.SubscribeAwait(async (direction, ct2) =>
                    {
                        await connectionUpdater.UpdateLocalConnections(globalAddress, ct2);
                    }, AwaitOperation.Sequential, true);
                await connectionUpdater.UpdateLocalConnections(globalAddress, ct);
            });

            mapObjects.ConnectableDic.ObserveDictionaryReplace().SubscribeAwait(async (replaceEvent, ct) =>
            {
                var globalAddress = replaceEvent.Key;
                connectionUpdater.DisconnectAll(replaceEvent.OldValue);
                await connectionUpdater.UpdateLocalConnections(globalAddress, ct);
            }, AwaitOperation.Sequential, true);

            mapObjects.ConnectableDic.ObserveDictionaryRemove().SubscribeAwait(async (removeEvent, ct) =>
                { await connectionUpdater.UpdateConnectionsAround(removeEvent.Key, ct); },
                AwaitOperation.Sequential, true);
        }
    }
}
