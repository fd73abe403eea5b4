/*
 * Wraps a slot number as a uint so that slots sort by that number; a plain uint converts to it
 * implicitly.
 */
using System;

namespace HardwareComponents
{
    /// <summary>
    /// Steckplatz (Slot) einer Komponente; kommt vom ChargePointManager als uint.
    /// </summary>
    public struct SlotNumber : IComparable, IComparable<SlotNumber>
    {
        public readonly uint Slot;

        public SlotNumber(uint slot)
        {
            Slot = slot;
        }

        public static implicit operator SlotNumber(uint slot) => new SlotNumber(slot);

        public int CompareTo(SlotNumber other) => Slot.CompareTo(other.Slot);

        /// <summary>
        /// Anything that is not a SlotNumber, null included, returns 1, so it sorts before this
        /// slot.
        /// </summary>
        public int CompareTo(object obj) => obj is SlotNumber other ? CompareTo(other) : 1;

        public override string ToString() => Slot.ToString();
    }
}
