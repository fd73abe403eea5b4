/*
 * Holds back one register pattern for a configurable number of reads. While incoming registers
 * match the target pattern, Delay keeps returning the last differing reading for up to delayCycles
 * consecutive calls, and only then lets the pattern through. An optional mask limits both the
 * comparison and the held-back part to selected bits, so the other bits still pass through live.
 * The hold counter advances once per Delay call, so the delay is measured in calls rather than
 * time.
 */
using System;
using System.Linq;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointRegisterDelay
    {
        private readonly ushort[] _registerValueToBeDelayed;
        private readonly ushort[] _registerMaskToBeDelayed;
        private readonly ushort _delay;
        /// <summary>
        /// Last reading that did not match the pattern. It starts as initialRegisterValue, which
        /// may be null, and is never replaced by a matching reading.
        /// </summary>
        private ushort[] _lastRegisterValue;
        private ushort _counter;

        public ChargePointRegisterDelay(ushort[] registerValueToBeDelayed, ushort delayCycles = 2, ushort[] registerMaskToBeDelayed = null, ushort[] initialRegisterValue = null)
        {
            _registerValueToBeDelayed = registerValueToBeDelayed ?? throw new ArgumentException("registerValueToBeDelayed can't be null");
            if (registerValueToBeDelayed.Length == 0)
            {
                throw new ArgumentException("registerValue can't ne empty");
            }
            _delay = delayCycles;
            if (registerMaskToBeDelayed != null)
            {
                if (registerMaskToBeDelayed.Length != registerValueToBeDelayed.Length)
                {
                    throw new ArgumentException("Length of mask must be same as register value");
                }
                // Every set bit of the pattern must lie inside the mask, otherwise a masked
                // reading could never equal it; for example, pattern 0x0005 with mask 0x0004 is
                // rejected.
                if (!registerValueToBeDelayed.SequenceEqual(registerValueToBeDelayed.Zip(registerMaskToBeDelayed, (a, b) => (ushort)(a & b)).ToArray()))
                {
                    throw new ArgumentException("registerValueToBeDelayed not within registerMaskToBeDelayed");
                }
            }
            _registerMaskToBeDelayed = registerMaskToBeDelayed;
            if (initialRegisterValue != null)
            {
                if (initialRegisterValue.Length != registerValueToBeDelayed.Length)
                {
                    throw new ArgumentException("Length of initial must be same as register value");
                }
            }
            _lastRegisterValue = initialRegisterValue;
        }

        public ushort[] Delay(ushort[] value)
        {
            var maskedValue = (_registerMaskToBeDelayed != null && value != null) ? value.Zip(_registerMaskToBeDelayed, (a, b) => (ushort)(a & b)).ToArray() : value;
            // A null or non-matching reading passes through unchanged, becomes the new held value
            // and restarts the hold count at zero.
            if (maskedValue == null || !_registerValueToBeDelayed.SequenceEqual(maskedValue))
            {
                _lastRegisterValue = value;
                _counter = 0;
                return value;
            }

            if (_counter < _delay)
            {
                _counter++;
                // Example with pattern 0x0004, mask 0x000F, delay 2 and last 0x0012: reading
                // 0x0034 masks to 0x0004 and matches, so the first two calls return 0x0002 |
                // 0x0030 = 0x0032 and the third returns 0x0034.
                if (_registerMaskToBeDelayed != null && _lastRegisterValue != null && value != null)
                {
                    var maskedLastValue = _lastRegisterValue.Zip(_registerMaskToBeDelayed, (a, b) => (ushort)(a & b)).ToArray();
                    var unmaskedValue = value.Zip(_registerMaskToBeDelayed, (val, mask) => (ushort)(val & ~mask));
                    return maskedLastValue.Zip(unmaskedValue, (a, b) => (ushort)( a | b)).ToArray();
                }
                // Without a mask the whole previous reading is returned; this is null if no
                // initial value was given and no non-matching reading has arrived yet.
                return _lastRegisterValue;
            }

            return value;
        }
    }
}
