/*
 * Keeps quest portals by unique object ID and collects each portal's depositor in registration
 * order. SetPortal uses Dictionary.Add, so registering the same ID twice throws before a depositor
 * is added. GetPortal returns null for an unknown ID.
 */
using Items.Delivery;
using Map.MapObjects.PureClass.UniqueObjects;
using System.Collections.Generic;
using UnityEngine;

namespace Items.Quests
{
    public class QuestManager : MonoBehaviour
    {
        public QuestPortalObject GetPortal(string uniqueObjectID)
        {
            return _portals.GetValueOrDefault(uniqueObjectID);
        }

        public void SetPortal(string uniqueObjectID, QuestPortalObject portal)
        {
            _portals.Add(uniqueObjectID, portal);
            AllQuestDepositors.Add(portal.GetDepositor());
        }

        public List<DeliveryDepositor> AllQuestDepositors { get; private set; } = new List<DeliveryDepositor>();

        private Dictionary<string, QuestPortalObject> _portals = new Dictionary<string, QuestPortalObject>();
    }
}
