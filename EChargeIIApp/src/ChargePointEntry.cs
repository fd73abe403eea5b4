/*
 * Bundles a charge point with its index, type and active communication object numbers; struct
 * copies share the same list.
 */
using System.Collections.Generic;
using HardwareComponents;
using HardwareComponents.Interfaces.ChargePoints;

namespace EChargeIIApp
{
    public struct ChargePointEntry
    {
        public uint Index { get; set; }
        public ChargePointType ChargePointType { get; set; }
        public IGridInterruptableChargePoint ChargePoint { get; set; }
        public List<uint> ActiveCommunicationObjectList { get; set; }
    }
}
