/*
 * Records which charge-point slots are active as bits of one int, so two sets compare with a
 * single integer check and print as named flags.
 */
using System;

namespace DLM
{
    public struct ActiveChargePoints
    {
        public void SetSlotToActive(uint slot)
        {
            // Slot numbers start at 1, so slot 1 sets bit 0 and slot 3 sets value 4.
            var bitLocation = Convert.ToInt32(slot - 1);
            _activeSlots |= 1 << bitLocation;
        }

        public bool IsEqual(ActiveChargePoints other)
        {
            return this._activeSlots == other._activeSlots;
        }

        public override string ToString()
        {
            return $"{(Slots)_activeSlots}";
        }

        private int _activeSlots;

        [Flags]
        enum Slots
        {
            None = 0, Slot1 = 1, Slot2 = 2, Slot3 = 4, Slot4 = 8, Slot5 = 16
        }
    }
}
