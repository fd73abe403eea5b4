/*
 * Moves a charge point's charging current toward a target. Targets at or below the present value
 * apply at once, and higher ones are approached in 0.5 A steps on a repeating timer. Regulate sets
 * the target and starts the ramp, AdjustChargingCurrent advances it on each tick, and
 * ErrorStateChanged pauses or resumes a running ramp. Every new value is published through
 * ChargingCurrentChanged. Regulate publishes after releasing its lock, while ramp steps publish
 * while holding it.
 */
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using LoadManagement.Interfaces;
using log4net;
using System;
using System.Timers;
using UnitValues;

namespace LoadManagement
{
    public class ChargingCurrentRegulator : IChargingCurrentRegulator, IDisposable
    {
        /// <summary>
        /// This is the step added per timer tick. It is also the divisor that turns the maximum
        /// current into a step count.
        /// </summary>
        public static readonly CurrentValue FixedStepWidth = new CurrentValue(500, CurrentUnit.MilliAmpere);
        private readonly ILog _logger;
        private CurrentValue _chargingCurrent;
        private CurrentValue _targetCurrentSetpoint;
        /// <summary>
        /// This is true from ramp start until the target is reached or a lower target jumps, and it
        /// stays true while an error pauses the timer.
        /// </summary>
        private bool _isRegulationActive;
        private readonly Timers.ITimer _regulationTimer;
        public ChargingCurrentRegulator(uint slot, CurrentValue chargingCurrentMin, CurrentValue chargingCurrentMax, TimeSpan regulationTimeSpan) :
            this(slot, new Timers.Timer(), chargingCurrentMin, chargingCurrentMax, regulationTimeSpan)
        {
        }
        private readonly object _accessLock = new object();
        public ChargingCurrentRegulator(uint slot, Timers.ITimer timer, CurrentValue chargingCurrentMin, CurrentValue chargingCurrentMax, TimeSpan regulationTimeSpan)
        {
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");
            if (chargingCurrentMin == null)
            {
                _logger.Error("Charging current min is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }

            if (chargingCurrentMax == null)
            {
                _logger.Error("Charging current max is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }

            if (timer == null)
            {
                _logger.Error("Timer is null - Parameter is required to perform regulation");
                throw new ArgumentNullException();
            }

            if (regulationTimeSpan == TimeSpan.Zero)
            {
                _logger.Error("regulationTimeSpan must not be zero");
                // ReSharper disable once NotResolvedInText
                throw new InvalidOperationException();
            }

            if (chargingCurrentMax <= chargingCurrentMin)
            {
                _logger.Error($"Invalid chargingCurrent range: [{chargingCurrentMin}..{chargingCurrentMax}");
                // ReSharper disable once NotResolvedInText
                throw new InvalidOperationException();
            }

            // The interval makes a ramp from zero to the maximum take regulationTimeSpan. For
            // example, a 16 A maximum is 32 steps of 0.5 A, and a 64 second span gives a 2 second
            // interval. A ramp that starts at the minimum finishes sooner.
            var rampInterval = TimeSpan.FromSeconds(regulationTimeSpan.TotalSeconds / (chargingCurrentMax / FixedStepWidth));

            _regulationTimer = timer;
            _regulationTimer.Interval = rampInterval.TotalMilliseconds;
            _regulationTimer.Elapsed += AdjustChargingCurrent;
            // AutoReset true keeps the timer ticking until AdjustChargingCurrent or Regulate stops
            // it.
            _regulationTimer.AutoReset = true;

            // Starting at the minimum means the first target above it ramps up from there.
            _chargingCurrent = chargingCurrentMin;
        }

        public void Regulate(CurrentValue targetCurrentSetpoint)
        {
            CurrentEventArgs eventArg = null;

            lock (_accessLock)
            {
                // The target is stored before either branch, so a ramp that is already running
                // continues toward the new value.
                _targetCurrentSetpoint = targetCurrentSetpoint;
                _logger.Debug($"New target current: {_targetCurrentSetpoint}");

                // An equal target also takes this branch and publishes again, even though the
                // value is unchanged.
                if (_targetCurrentSetpoint <= _chargingCurrent)
                {
                    _logger.Debug("New target not larger than current setpoint. Jump.");
                    if (_isRegulationActive)
                    {
                        _logger.Debug("Stop ramp timer");
                        _regulationTimer.Stop();
                        _isRegulationActive = false;
                    }

                    _chargingCurrent = _targetCurrentSetpoint;
                    eventArg = new CurrentEventArgs(_targetCurrentSetpoint);
                }

                if (eventArg == null)
                {
                    // A higher target that arrives while an error pauses the ramp is stored, but
                    // the timer stays stopped until Inactive arrives.
                    if (_isRegulationActive)
                    {
                        _logger.Debug($"Ramp timer already running, currently at {_chargingCurrent}");
                        return;
                    }

                    _logger.Debug($"Start ramp timer, starting at {_chargingCurrent}");
                    _regulationTimer.Start();
                    _isRegulationActive = true;
                }
            }

            if (eventArg != null)
            {
                OnChargingCurrentChanged(eventArg);
            }
        }

        public void ErrorStateChanged(ComponentSpecificErrorState errorState)
        {
            lock (_accessLock)
            {
                _logger.Debug($"Received error state {errorState:G}");
                // With no ramp running there is nothing to pause. A later Regulate starts the
                // timer regardless of any earlier Active report.
                if (!_isRegulationActive)
                {
                    _logger.Debug($"No ramp regulation active. Ignoring.");
                    return;
                }

                switch (errorState)
                {
                    case ComponentSpecificErrorState.Inactive:
                        _logger.Debug($"Ramp regulation active. Continue ramp.");
                        _regulationTimer.Start();
                        break;
                    case ComponentSpecificErrorState.Active:
                        _logger.Debug($"Ramp regulation active. Pause ramp.");
                        _regulationTimer.Stop();
                        break;
                    default:
                        // Other enum values throw only while a ramp is active.
                        throw new ArgumentOutOfRangeException(nameof(errorState), errorState, null);
                }
            }
        }

        public event EventHandler<CurrentEventArgs> ChargingCurrentChanged;

        private void AdjustChargingCurrent(object sender, ElapsedEventArgs args)
        {
            lock (_accessLock)
            {
                // For example, at 6 A toward 7.2 A the ticks give 6.5 A, 7 A, then 7.5 A. That
                // last value is clamped to 7.2 A and ends the ramp.
                _chargingCurrent += FixedStepWidth;
                if (_chargingCurrent >= _targetCurrentSetpoint)
                {
                    _chargingCurrent = _targetCurrentSetpoint;
                    _regulationTimer.Stop();
                    _isRegulationActive = false;
                }

                // Raised inside the lock, so a concurrent Regulate's jump cannot be overtaken by
                // this step's older, higher value.
                OnChargingCurrentChanged(new CurrentEventArgs(_chargingCurrent));
            }
        }

        protected virtual void OnChargingCurrentChanged(CurrentEventArgs chargingCurrentRegulationEventArgs)
        {
            ChargingCurrentChanged?.Invoke(this, chargingCurrentRegulationEventArgs);
        }

        public void Dispose()
        {
            // The timer is disposed even when it was passed in.
            _regulationTimer.Stop();
            _regulationTimer.Elapsed -= AdjustChargingCurrent;
            _regulationTimer.Dispose();
        }
    }
}
