/*
 * Estimates how many phases are drawing current by comparing the summed measured current with the
 * last current setpoint. NewCurrentSetpoint must be called before Detect does anything. It stores
 * the setpoint and, when the setpoint is first set or lowered, suspends detection for a number of
 * Detect calls. Each later Detect call computes the ratio of current sum to setpoint. Phases steps
 * up at once when that ratio crosses 1.2 or 2.2, but steps down only while a fallback counter,
 * started on an upward step and decremented per call, is still running. Reset returns Phases to 1
 * without clearing the setpoint or counters.
 */
using System;
using System.Linq;

namespace HardwareComponents.ChargePoints.Implementations
{
    public class MennekesXtraChargingPhasesDetector
    {
        /// <summary>
        /// Ratio thresholds: at least 2.2 counts as three phases, at least 1.2 as two, and anything
        /// below as one. Example: setpoint 16 A and a sum of 35 A give 2.19, so two phases, while
        /// 36 A gives 2.25, so three.
        /// </summary>
        private const double FACTOR_TWO_PHASES = 1.2;
        private const double FACTOR_THREE_PHASES = 2.2;

        private log4net.ILog Logger { get; }
        public uint Phases { get; private set; }
        private readonly uint _setpointDelay;
        private readonly uint _fallbackPeriod;

        private UnitValues.CurrentValue _chargingCurrentSetpoint;
        private uint _delayCounter;
        /// <summary>
        /// While P3 is above zero a drop from 3 to 2 is allowed, and while P2 is above zero a drop
        /// from 2 to 1; each counter is set to fallbackPeriod on an upward step and counts down
        /// once per evaluated Detect call.
        /// </summary>
        private uint _fallbackCounterP2;
        private uint _fallbackCounterP3;

        public MennekesXtraChargingPhasesDetector(log4net.ILog logger, uint setpointDelay, uint fallbackPeriod)
        {
            Logger = logger;
            _setpointDelay = setpointDelay;
            _fallbackPeriod = fallbackPeriod;
            Phases = 1;
        }

        public void Reset()
        {
            if (Phases != 1)
            {
                Logger.Info($"ChargingPhasesDetector reset to 1 Phases");
                Phases = 1;
            }
        }

        public void Detect(UnitValues.CurrentValue currentSum)
        {
            if (_chargingCurrentSetpoint == null)
            {
                Logger.Debug($"ChargingPhasesDetector skipped, because there was no current setpoint set since reset");
                return;
            }
            if (_delayCounter != 0)
            {
                _delayCounter--;
                Logger.Debug($"ChargingPhasesDetector skipped, because of the polling cycle delay (which is now {_delayCounter})");
                return;
            }
            // Counters decrease before the comparison, so with fallbackPeriod 1 a counter set on
            // one call is already zero on the next and no fallback can happen.
            if (_fallbackCounterP3 > 0)
                _fallbackCounterP3--;
            if (_fallbackCounterP2 > 0)
                _fallbackCounterP2--;

            double detectionFactor = currentSum / _chargingCurrentSetpoint;
            if (detectionFactor >= FACTOR_THREE_PHASES)          // Detect 3 Phases
            {
                if (Phases != 3)
                {
                    _fallbackCounterP3 = _fallbackPeriod;
                    Logger.Info($"ChargingPhasesDetector is now on 3 Phases. Detected 3 Phases (Factor = {detectionFactor}).");
                }
                // Jumping straight from 1 to 3 also arms the two-phase counter, so a later step
                // from 2 down to 1 remains possible.
                if (Phases == 1)
                    _fallbackCounterP2 = _fallbackPeriod;
                Phases = 3;
            }
            else if (detectionFactor >= FACTOR_TWO_PHASES)      // Detect 2 Phases
            {
                // A two-phase reading while Phases is already 2 changes nothing and restarts no
                // counter.
                if (Phases == 3 && _fallbackCounterP3 > 0)
                {
                    Phases = 2;     //Fallback from 3 to 2, because we were on 3 before
                    Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 2 Phases, falling back from 3 Phases (Factor = {detectionFactor}).");
                }
                else if (Phases == 3 && _fallbackCounterP3 == 0)
                {
                    Logger.Debug($"ChargingPhasesDetector is still on {Phases} Phases. Detected 2 Phases, but not falling back from 3 Phases (Factor = {detectionFactor}).");
                }
                else if (Phases == 1)
                {
                    Phases = 2;
                    _fallbackCounterP2 = _fallbackPeriod;
                    Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 2 Phases (Factor = {detectionFactor}).");
                }
            }
            else                                    // Detect 1 Phases
            {
                // These checks run in sequence, so with both counters still running a single call
                // can step from 3 to 2 and then on to 1.
                if (Phases == 3 && _fallbackCounterP3 > 0)
                {
                    Phases = 2;     //Fallback from 3 to 2, because we were on 3 before
                    Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 1 Phases, falling back from 3 Phases. (Factor = {detectionFactor}).");
                }
                if (Phases == 2 && _fallbackCounterP2 > 0)
                {
                    Phases = 1;    //Fallback from 2 to 1, because we were on 2 before  
                    Logger.Info($"ChargingPhasesDetector is now on {Phases} Phases. Detected 1 Phases, falling back from 2 Phases. (Factor = {detectionFactor}).");
                }
                if (Phases != 1)
                    Logger.Debug($"ChargingPhasesDetector is still on {Phases} Phases. Detected 1 Phases, but not falling back from {Phases} Phases. (Factor = {detectionFactor}).");
            }
        }

        public void NewCurrentSetpoint(UnitValues.CurrentValue current)
        {
            // Only a first or lowered setpoint restarts the delay; a raised setpoint is used by
            // the very next Detect call.
            if ((_chargingCurrentSetpoint == null) || (current < _chargingCurrentSetpoint))
            {
                Logger.Debug($"ChargingPhasesDetector delaying detection by {_setpointDelay} polling cycles");
                _delayCounter = _setpointDelay;
            }
            if ((_chargingCurrentSetpoint == null) || (!_chargingCurrentSetpoint.Equals(current)))
            {
                _chargingCurrentSetpoint = current;
                Logger.Debug($"ChargingPhasesDetector has new currentSetpoint ({_chargingCurrentSetpoint})");
            }
        }
    }
}
