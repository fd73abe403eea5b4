/*
 * Turns smart meter readings into available base current events. Configure picks a one- or
 * three-phase worst-phase determinator and relays the monitoring and calculator events through
 * this class's own events. Start begins monitoring and replays the last cached reading. Each
 * reading is reduced to one worst-phase current and cached; once started, it is also sent as a
 * heartbeat and passed to the calculator. Charge point sums go straight to the calculator.
 */
using System;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class SmartMeterManager : ISmartMeterManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (SmartMeterManager).FullName);

        private WorstPhaseDeterminator _worstPhaseDeterminator;
        private ISmartMeterMonitoring _smartMeterMonitoring;
        private IAvailableCurrentCalculator _availableCurrentCalculator;
        /// <summary>
        /// Latest worst-phase current, cached even before Start so Start can calculate at once;
        /// null until a usable reading arrives.
        /// </summary>
        private CurrentValue _lastCurrentValue;

        /// <summary>
        /// Set only by Start; gates heartbeats and calculations.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Builds the default monitoring and calculator through the other overload, which must run
        /// first because it assigns _smartMeterMonitoring.
        /// </summary>
        public void Configure(SmartMeterPhases numUsedPhases, TimeSpan timeout, CurrentValue protectionPathFuse,
            CurrentValue loadReserve)
        {
            Configure(numUsedPhases, new SmartMeterMonitoring(), new AvailableCurrentCalculator(protectionPathFuse, loadReserve));

            try
            {
                _smartMeterMonitoring.Configure(timeout);
            }
            catch (ArgumentException e)
            {
                // An ArgumentException from the timeout is rethrown as
                // ArgumentOutOfRangeException, with the original kept as inner exception.
                throw new ArgumentOutOfRangeException("timeout", e);
            }
        }

        /// <summary>
        /// Each call subscribes the relays again, so a second call raises each event twice. An
        /// unknown phase count throws after the collaborators are assigned but before any
        /// subscription.
        /// </summary>
        public void Configure(SmartMeterPhases numUsedPhases, ISmartMeterMonitoring monitoring, IAvailableCurrentCalculator calculator)
        {
            _smartMeterMonitoring = monitoring;
            _availableCurrentCalculator = calculator;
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
                    throw new ArgumentOutOfRangeException("numUsedPhases", numUsedPhases, null);
            }

            _smartMeterMonitoring.SmartMeterLifeStateChanged += OnSmartMeterLifeStateChanged;

            _availableCurrentCalculator.AvailableBaseCurrentChanged += OnAvailableBaseCurrentChanged;
        }

        /// <summary>
        /// Requires Configure. Replays the cached worst-phase current, if any, so the base current
        /// is available without waiting for the next reading.
        /// </summary>
        public void Start()
        {
            _started = true;
            _smartMeterMonitoring.StartMonitoring();
            if (_lastCurrentValue != null)
                _availableCurrentCalculator.Calculate(_lastCurrentValue);
        }

        public void CurrentValueChanged(SmartMeterReading reading)
        {
            if (_worstPhaseDeterminator == null)
            {
                Logger.Fatal("No mode configured.");
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            var worstPhase = _worstPhaseDeterminator.DetermineWorstPhaseCurrent(reading);
            // Null comes only from the one-phase determinator, when L1 is missing and L2 or L3 is
            // present; the cached value stays unchanged.
            if (worstPhase == null)
            {
                // Error must be logged with more detail already.
                Logger.Error("Unable to determine worst phase current. Not eventing");
                return;
            }

            _lastCurrentValue = worstPhase;

            // Before Start a reading is only cached. After Start, the heartbeat goes out before
            // the calculation.
            if (!_started)
                return;

            SendSmartMeterHeartbeat();
            _availableCurrentCalculator.Calculate(worstPhase);
        }

        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            if (_availableCurrentCalculator == null)
            {
                Logger.Fatal("Not configured yet.");
                throw new InvalidOperationException("SmartMeterManager not configured");
            }
            _availableCurrentCalculator.UpdateChargePointsCurrentSum(currentSum, contributingChargePoints);
        }

        /// <summary>
        /// Requires Configure, since both collaborators are dereferenced.
        /// </summary>
        public void Dispose()
        {
            _availableCurrentCalculator.AvailableBaseCurrentChanged -= OnAvailableBaseCurrentChanged;
            _smartMeterMonitoring.SmartMeterLifeStateChanged -= OnSmartMeterLifeStateChanged;
            _smartMeterMonitoring.Dispose();
        }

        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        protected virtual void OnAvailableBaseCurrentChanged(object sender, AvailableBaseCurrentEventArgs args)
        {
            Logger.Debug(string.Format("Send available base current {0}", args.Value));
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from nulling it; this manager becomes the sender.
            var handler = AvailableBaseCurrentChanged;
            if (handler != null) handler(this, args);
        }

        protected virtual void OnSmartMeterLifeStateChanged(object sender, SmartMeterLifeStateEventArgs args)
        {
            Logger.Debug(string.Format("Send smart meter life state {0}", args.Value));
            var handler = SmartMeterLifeStateChanged;
            if (handler != null) handler(this, args);
        }

        private void SendSmartMeterHeartbeat()
        {
            Logger.Debug("Send heartbeat");
            // Every processed reading counts as a heartbeat and restarts the monitoring timer.
            _smartMeterMonitoring.NotifyHeartbeat();
        }
    }
}
