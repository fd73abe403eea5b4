/*
 * Static logic with a fixed available base current of fuse minus reserve, computed and checked
 * once in the constructor. Start reports the meter as Alive and then publishes that fixed current,
 * once per call; no other member raises events. Readings are rejected with an exception, and
 * charge point current sums are ignored.
 */
using System;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
    /// <inheritdoc />
    public class SmartMeterManagerLogicStatic : ISmartMeterManagerLogic
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SmartMeterManagerLogicStatic).FullName);

        /// <summary>
        /// Fuse minus reserve; for example, a 32 A fuse and a 6 A reserve give 26 A. The
        /// constructor check keeps it from going negative.
        /// </summary>
        private readonly CurrentValue _availableBaseCurrent;

        /// <exception cref="ArgumentNullException"><paramref name="protectionPathFuse"/>, <paramref name="loadReserve"/> must not be null</exception>
        /// <exception cref="InvalidOperationException"><paramref name="loadReserve"/> must not be greater than <paramref name="protectionPathFuse"/></exception>
        public SmartMeterManagerLogicStatic(CurrentValue protectionPathFuse, CurrentValue loadReserve)
        {
            if (protectionPathFuse == null)
            {
                throw new ArgumentNullException(nameof(protectionPathFuse), "Fuse must not be null");
            }

            if (loadReserve == null)
            {
                throw new ArgumentNullException(nameof(loadReserve), "Load reserve must not be null");
            }

            // Equal values pass and give zero available current; only a reserve above the fuse
            // throws.
            if (loadReserve > protectionPathFuse)
            {
                throw new InvalidOperationException($"The load reserve is greater than the fuse of the protected path. Load reserve: {loadReserve}, protection Path: {protectionPathFuse}");
            }

            _availableBaseCurrent = protectionPathFuse - loadReserve;
            Logger.Info($"Max available current: {_availableBaseCurrent}");
        }

        /// <inheritdoc />
        public void Start()
        {
            // Alive is raised before the base current, so listeners see a live meter when the
            // current arrives. Handlers subscribed after Start miss both events, and each further
            // Start call repeats them.
            OnSmartMeterLifeStateChanged(new SmartMeterLifeStateEventArgs(SmartMeterState.Alive));
            OnAvailableBaseCurrentChanged(new AvailableBaseCurrentEventArgs(_availableBaseCurrent));
        }

        /// <inheritdoc />
        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        /// <inheritdoc />
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        /// <inheritdoc />
        public void CurrentValueChanged(SmartMeterReading value)
        {
            // Static mode takes no meter readings; SmartMeterManager forwards readings here
            // without checking the mode.
            throw new InvalidOperationException("Must not be called");
        }

        /// <inheritdoc />
        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            //can not be used in static mode
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }

        /// <summary>
        /// Raises with this logic as sender; virtual so subclasses can observe or replace the
        /// raising.
        /// </summary>
        protected virtual void OnAvailableBaseCurrentChanged(AvailableBaseCurrentEventArgs args)
        {
            AvailableBaseCurrentChanged?.Invoke(this, args);
        }

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs args)
        {
            SmartMeterLifeStateChanged?.Invoke(this, args);
        }
    }
}
