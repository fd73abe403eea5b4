/*
 * Records which charge point slots are active as a bit set, with slot 1 at bit 0, slot 2 at bit 1
 * and so on. Two sets compare as one integer, and a set prints as the names of its slot flags.
 */
using System;

namespace LoadManagement
{
    public struct ActiveChargePoints
    {
        [Flags]
        private enum Slots
        {
            None = 0,
            Slot1 = 1 << 0,
            Slot2 = 1 << 1,
            Slot3 = 1 << 2,
            Slot4 = 1 << 3,
            Slot5 = 1 << 4
        }

        private int _activeSlots;

        public void SetSlotToActive(uint slot)
        {
            var bit = Convert.ToInt32(slot - 1);
            _activeSlots |= 1 << bit;
        }

        public bool IsEqual(ActiveChargePoints other)
        {
            return _activeSlots == other._activeSlots;
        }
        public override string ToString()
        {
            return $"{(Slots)_activeSlots}";
        }
    }
}
