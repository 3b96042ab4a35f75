/*
 * One order master row; OrderDict groups rows by orderer and level into roll keys.
 */
using System;
using BaseSystem;
using Items.ValueCountSettings;

namespace Items.Orders.OrderMasterData
{
    [Serializable]
    public class OrderTemplate
    {
        public Patron orderer;
        public int level;
        public int chosenRate;
        public ValueCount demand;
        public ValueCount reward;
    }
}
