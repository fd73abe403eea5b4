/*
 * Tracks a charge point's switch between one and three phases and reports its progress through
 * NumberOfPhasesChanged. SwitchNumberOfPhases starts a switch: it raises the requested state and
 * restarts a timer. Later calls to ParseCpState take polled CP states and raise the final P1 or P3
 * state, either at once for some states or only after the timer has expired for others. Both paths
 * share _lastSelectablePhasesState. They also share a flag that makes ParseCpState ignore the
 * first poll after a switch request.
 */
using System;

using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;

using log4net;

using Schedulers;

namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekesAmtronBasePhaseSwitchStateDetector : IChargePointMennekesAmtronBasePhaseSwitchStateDetector
    {
        /// <summary>
        /// Holds the last state passed to RaiseSwitchingToEvent and starts at the enum's default.
        /// ParseCpState acts only while this is SwitchingToP1 or SwitchingToP3.
        /// </summary>
        private SelectablePhasesState _lastSelectablePhasesState;
        /// <summary>
        /// Set by SwitchNumberOfPhases and cleared by the next ParseCpState call, which then
        /// returns without reading its argument.
        /// </summary>
        private bool _skipPollOfSwitchingState = false;

        private readonly IDiscreteTimer _phaseSwitchDoneAfterTimer;

        private ILog Logger { get; }

        public ChargePointMennekesAmtronBasePhaseSwitchStateDetector(ILog logger, IDiscreteTimer phaseSwitchDoneAfterTimer = null)
        {
            Logger = logger;
            // Without an injected timer, the wait for a switch defaults to five seconds, which
            // SetTimeout can change later.
            _phaseSwitchDoneAfterTimer = phaseSwitchDoneAfterTimer ?? new DiscreteTimer(TimeSpan.FromSeconds(5));
        }

        public void SetTimeout(TimeSpan timeout)
        {
            _phaseSwitchDoneAfterTimer.ExpirationTimeSpan = timeout;
        }

        public void Increment() => _phaseSwitchDoneAfterTimer.Increment();

        public void SwitchNumberOfPhases(SelectablePhasesState phases)
        {
            _skipPollOfSwitchingState = true;
            // Restarting here makes the expiry checked in ParseCpState count from this request
            // rather than from an earlier switch.
            _phaseSwitchDoneAfterTimer.Reset();
            // The event fires even when the requested value equals the last one.
            RaiseSwitchingToEvent(phases);
        }

        public void ParseCpState(CpState cpState)
        {
            if (_skipPollOfSwitchingState)
            {
                _skipPollOfSwitchingState = false;
                return;
            }

            // Any other last state, including P1 or P3 once reached, makes the call a no-op.
            switch (_lastSelectablePhasesState)
            {
                case SelectablePhasesState.SwitchingToP1 or SelectablePhasesState.SwitchingToP3:
                    {
                        switch (cpState)
                        {
                            // These states end the switch at once; for example, SwitchingToP3
                            // followed by C2 raises P3.
                            case CpState.A1:
                            case CpState.A2:
                            case CpState.C2:
                            case CpState.D2:
                                RaiseSwitchingToEvent(_lastSelectablePhasesState == SelectablePhasesState.SwitchingToP1 ? SelectablePhasesState.P1 : SelectablePhasesState.P3);
                                break;
                            case CpState.B1:
                            case CpState.C1:
                            case CpState.D1:
                            case CpState.E:
                            case CpState.F:
                            case CpState.B2:
                                // These states end the switch only after the timer has expired, so
                                // until then each poll returns without an event.
                                if (_phaseSwitchDoneAfterTimer.IsExpired())
                                    RaiseSwitchingToEvent(_lastSelectablePhasesState == SelectablePhasesState.SwitchingToP1 ? SelectablePhasesState.P1 : SelectablePhasesState.P3);

                                // Cable State is still C or init, wait a bit more.
                                break;
                            case CpState.Init:
                                break;
                            default:
                                Logger.Warn($"There is an unknown state \"{cpState}\"");
                                break;
                        }

                        break;
                    }
            }
        }

        private void RaiseSwitchingToEvent(SelectablePhasesState phases)
        {
            // Only a change is logged and stored, but listeners get the event on every call, even
            // for a repeated value.
            if (_lastSelectablePhasesState != phases)
            {
                Logger.Debug($"Raise Switch Phase event to {phases:G}");
                _lastSelectablePhasesState = phases;
            }

            NumberOfPhasesChanged?.Invoke(this, new NumberOfSelectablePhasesEventArgs(phases));
        }

        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
    }
}
