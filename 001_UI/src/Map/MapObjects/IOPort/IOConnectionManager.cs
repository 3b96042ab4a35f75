/*
 * Builds the connection pipeline for one map dictionary: an executor, an updater that uses it, and
 * an event handler whose constructor subscribes. Constructing this class is therefore enough to
 * start tracking connections.
 */
using Map.GridManagerHelpers;
using Map.MapObjects.IOPort.ConnectionManagerHelpers;

namespace Map.MapObjects.IOPort
{
    public class IOConnectionManager
    {
        public IOConnectionManager(MapObjectDictionary dic)
        {
            var mapObjectDictionary = dic;
            var connectionExecutor = new IOConnectionExecutor(dic);
            var connectionUpdater = new IOConnectionUpdater(mapObjectDictionary, connectionExecutor);
            var eventHandler = new IOConnectionEventHandler(mapObjectDictionary, connectionUpdater);
        }
    }
}
