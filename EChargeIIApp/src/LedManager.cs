/*
 * Combines LED codes from the gateway (slot 0) and five charge points (slots 1 to 5) into one
 * code, the largest of the six. LedCodeChanged is raised only when that largest value differs from
 * the last one raised.
 */
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using System;
using System.Linq;

namespace EChargeIIApp
{
    public class LedManager : ILedManager
    {
        private const uint GatewaySlot = 0;
        private const uint NumPoints = 5;

        /// <summary>
        /// Index 0 belongs to the gateway. Slots that were never set hold int.MinValue, so they
        /// never win the maximum.
        /// </summary>
        private readonly int[] _ledCodes = new int[NumPoints + 1];

        private int _lastEvent = int.MinValue;

        public LedManager()
        {
            for (var cp = 0; cp < _ledCodes.Length; cp++)
            {
                _ledCodes[cp] = int.MinValue;
            }
        }

        public event EventHandler<LedCodeEventArgs> LedCodeChanged;

        public void LedCodeChangedGateway(int code)
        {
            _ledCodes[GatewaySlot] = code;
            EventOnChange();
        }

        public void LedCodeChangedChargePoint(uint slot, int code)
        {
            if (slot == GatewaySlot || slot > NumPoints)
            {
                // Slot 0 is the gateway's, so valid charge point slots are 1 to NumPoints.
                throw new ArgumentOutOfRangeException($"slot must be in range [1..{NumPoints}");
            }

            _ledCodes[slot] = code;
            EventOnChange();
        }

        private void EventOnChange()
        {
            // Example: gateway 2 and slot 3 at 5 give 5. If slot 3 then drops to 1, the result is
            // 2 and the event fires.
            var value = _ledCodes.Max();
            if (value == _lastEvent)
            {
                return;
            }

            OnLedCodeChanged(new LedCodeEventArgs(value));
            _lastEvent = value;
        }

        protected virtual void OnLedCodeChanged(LedCodeEventArgs args)
        { LedCodeChanged?.Invoke(this, args); }
    }
}
