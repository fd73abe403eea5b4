/*
 * Dynamic smart meter logic. Each reading is reduced to one worst phase current by a determinator
 * chosen for the phase count, and that value drives both the liveness monitor and the available
 * current calculation. Life state events from the monitor and base current events from the
 * calculator are re-raised with this object as sender. Readings that arrive before Start are only
 * stored; Start begins monitoring and calculates once from the last stored value. Charge point
 * current sums go straight to the calculator, whether or not Start has run.
 */
using System;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
    /// <inheritdoc />
    public class SmartMeterManagerLogicDynamic : ISmartMeterManagerLogic
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SmartMeterManagerLogicDynamic).FullName);

        /// <summary>
        /// Chosen once in the constructor by phase count; it keeps per-phase state between
        /// readings.
        /// </summary>
        private readonly WorstPhaseDeterminator _worstPhaseDeterminator;

        private readonly ISmartMeterMonitoring _smartMeterMonitoring;

        private readonly IAvailableCurrentCalculator _availableCurrentCalculator;

        /// <summary>
        /// Most recent usable worst phase current, kept so Start can calculate from a reading that
        /// arrived earlier; null until the first usable reading.
        /// </summary>
        private CurrentValue _lastCurrentValue;

        /// <summary>
        /// False until Start; while false, readings are stored but not processed.
        /// </summary>
        private bool _started;

        /// <exception cref="ArgumentOutOfRangeException"><paramref name="numUsedPhases"/> with unknown type, <paramref name="timeout"/> not valid</exception>
        public SmartMeterManagerLogicDynamic(SmartMeterPhases numUsedPhases, TimeSpan timeout, CurrentValue protectionPathFuse, CurrentValue loadReserve)
            :this(numUsedPhases, new SmartMeterMonitoring(), new AvailableCurrentCalculator(protectionPathFuse, loadReserve))
        {
            // Runs after the chained constructor, so the event subscriptions already exist. An
            // ArgumentException is rethrown as ArgumentOutOfRangeException, with "timeout" as the
            // message and the original as the inner exception.
            try
            {
                _smartMeterMonitoring.Configure(timeout);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout), e);
            }
        }

        /// <exception cref="ArgumentOutOfRangeException"><paramref name="numUsedPhases"/> with unknown type</exception>
        public SmartMeterManagerLogicDynamic(SmartMeterPhases numUsedPhases, ISmartMeterMonitoring monitoring, IAvailableCurrentCalculator calculator)
        {
            _smartMeterMonitoring = monitoring;
            _availableCurrentCalculator = calculator;
            // An unknown phase count throws before the subscriptions below, so a failed
            // construction leaves no handler on the injected monitoring or calculator.
            switch (numUsedPhases)
            {
                case SmartMeterPhases.One:
                    Logger.Info("Enable one-phase mode");
                    _worstPhaseDeterminator = new WorstPhaseDeterminatorOnePhase();
                    break;
                case SmartMeterPhases.Three:
                    Logger.Info("Enable three-phases mode");
                    _worstPhaseDeterminator = new WorstPhaseDeterminatorThreePhases();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(numUsedPhases), numUsedPhases, null);
            }

            // Subscribed here rather than in Start, so events from either component are forwarded
            // even before Start.
            _smartMeterMonitoring.SmartMeterLifeStateChanged += OnSmartMeterLifeStateChanged;
            _availableCurrentCalculator.AvailableBaseCurrentChanged += OnAvailableBaseCurrentChanged;
        }

        /// <inheritdoc />
        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        /// <inheritdoc />
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        /// <inheritdoc />
        public void Start()
        {
            // Set first so that readings from now on reach the calculator.
            _started = true;
            _smartMeterMonitoring.StartMonitoring();

            // Replays the stored reading so a base current follows right after Start; for example,
            // a 12 A worst phase received before Start is calculated now. No heartbeat is sent for
            // it, so the monitor still waits for a fresh reading.
            if (_lastCurrentValue != null)
            {
                _availableCurrentCalculator.Calculate(_lastCurrentValue);
            }
        }

        /// <inheritdoc />
        public void CurrentValueChanged(SmartMeterReading reading)
        {
            // The one-phase determinator returns null when a reading carries L2 or L3 but no L1;
            // the three-phase determinator always returns a value.
            var reportedCurrentValue = _worstPhaseDeterminator.DetermineWorstPhaseCurrent(reading);
            // A null result stops here: no heartbeat is sent and _lastCurrentValue keeps its older
            // value, so a run of rejected readings lets the monitor report the meter dead.
            if (reportedCurrentValue == null)
            {
                Logger.Error("Unable to determine worst phase current. Not eventing");
                return;
            }

            _lastCurrentValue = reportedCurrentValue;

            // Before Start, no heartbeat is sent; with the default SmartMeterMonitoring,
            // NotifyHeartbeat would start its timer.
            if (!_started)
            {
                return;
            }

            // With the default monitoring, the heartbeat raises any Alive transition
            // synchronously, so listeners see the meter alive before the new base current arrives.
            SendSmartMeterHeartbeat();
            _availableCurrentCalculator.Calculate(reportedCurrentValue);
        }

        /// <inheritdoc />
        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            if (_availableCurrentCalculator == null)
            {
                Logger.Fatal("Not configured yet.");
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            _availableCurrentCalculator.UpdateChargePointsCurrentSum(currentSum, contributingChargePoints);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Removes both handlers and disposes the monitoring; the calculator is not disposed
            // because its interface has no Dispose.
            _availableCurrentCalculator.AvailableBaseCurrentChanged -= OnAvailableBaseCurrentChanged;
            _smartMeterMonitoring.SmartMeterLifeStateChanged -= OnSmartMeterLifeStateChanged;
            _smartMeterMonitoring.Dispose();
        }

        /// <summary>
        /// Re-raises with this logic as sender instead of the calculator; virtual so subclasses can
        /// intercept it.
        /// </summary>
        protected virtual void OnAvailableBaseCurrentChanged(object sender, AvailableBaseCurrentEventArgs args)
        {
            Logger.Debug($"Send available base current {args.Value}");
            AvailableBaseCurrentChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Re-raises the monitor's life state with this logic as sender; virtual so subclasses can
        /// intercept it.
        /// </summary>
        protected virtual void OnSmartMeterLifeStateChanged(object sender, SmartMeterLifeStateEventArgs args)
        {
            Logger.Debug($"Send smart meter life state {args.Value}");
            SmartMeterLifeStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Tells the monitor a reading arrived, which restarts its timeout window.
        /// </summary>
        private void SendSmartMeterHeartbeat()
        {
            Logger.Debug("Send heartbeat");
            _smartMeterMonitoring.NotifyHeartbeat();
        }
    }
}
