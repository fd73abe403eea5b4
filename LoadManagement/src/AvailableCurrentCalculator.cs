/*
 * Computes the current left for charging from the fuse rating, the load reserve and two live
 * readings, and announces it through AvailableBaseCurrentChanged. The constructor fixes the
 * ceiling once, as fuse minus reserve. Calculate stores the worst phase reading and always
 * recomputes. UpdateChargePointsCurrentSum stores the charge points' summed current but recomputes
 * only when the set of contributing charge points changes. Both methods recompute through
 * DoCalculate under one lock and raise the event after releasing it.
 */
using System;
using log4net;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using UnitValues;

namespace LoadManagement
{
    public class AvailableCurrentCalculator : IAvailableCurrentCalculator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AvailableCurrentCalculator).FullName);

        /// <summary>
        /// This is the ceiling for every result. For example, a 32 A fuse with a 2 A reserve gives
        /// 30 A, and a reserve equal to the fuse gives zero.
        /// </summary>
        private readonly CurrentValue _maxCurrent;
        private readonly object _accessLock = new object();

        private CurrentValue _currentSum = CurrentValue.CurrentZero;
        private ActiveChargePoints _lastContributingChargePoints;
        private CurrentValue _lastWorstPhase = CurrentValue.CurrentZero;
        /// <summary>
        /// This is null until the first calculation, so the first Calculate always raises the
        /// event.
        /// </summary>
        private CurrentValue _lastAvailableBaseCurrent;

        public AvailableCurrentCalculator(CurrentValue protectionPathFuse, CurrentValue loadReserve)
        {
            if (protectionPathFuse == null) { throw new ArgumentNullException(nameof(protectionPathFuse), "Fuse must not be null"); }
            if (loadReserve == null) { throw new ArgumentNullException(nameof(loadReserve), "Load reserve must not be null"); }

            if (loadReserve > protectionPathFuse)
            {
                throw new InvalidOperationException(
                    $"The load reserve is greater than the fuse of the protected path. " +
                    $"Load reserve: {loadReserve}, protection Path: {protectionPathFuse}");
            }
            _maxCurrent = protectionPathFuse - loadReserve;
        }

        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            CurrentValue availableChargingCurrent = null;

            lock (_accessLock)
            {
                // The sum is stored even when the early return below follows. It takes effect at
                // the next recalculation, which comes from Calculate or from a change of
                // contributing charge points.
                _currentSum = currentSum;

                if (contributingChargePoints.IsEqual(_lastContributingChargePoints)) { return; }

                Logger.Debug($"Contributing charge points changed: {_lastContributingChargePoints} -> {contributingChargePoints}");
                _lastContributingChargePoints = contributingChargePoints;

                // This path raises the event without comparing against the last value, so an
                // unchanged result is still sent.
                availableChargingCurrent = DoCalculate();
                _lastAvailableBaseCurrent = availableChargingCurrent;
            }

            if (availableChargingCurrent != null)
            {
                Logger.Debug($"New value for available base current: {availableChargingCurrent} sent");
                OnAvailableBaseCurrentChanged(new AvailableBaseCurrentEventArgs(availableChargingCurrent));
            }
        }

        public void Calculate(CurrentValue worstPhase)
        {
            if (worstPhase == null)
            {
                Logger.Error("Required Argument 'worst phase' is null");
                throw new ArgumentNullException();
            }

            CurrentValue availableChargingCurrent;

            lock (_accessLock)
            {
                _lastWorstPhase = worstPhase;

                availableChargingCurrent = DoCalculate();

                // Only Calculate suppresses a result equal to the last one.
                if (_lastAvailableBaseCurrent != null && _lastAvailableBaseCurrent.Equals(availableChargingCurrent)) { return; }
                _lastAvailableBaseCurrent = availableChargingCurrent;
            }

            if (availableChargingCurrent != null)
            {
                Logger.Debug($"New value for available base current: {availableChargingCurrent} sent");
                OnAvailableBaseCurrentChanged(new AvailableBaseCurrentEventArgs(availableChargingCurrent));
            }
        }

        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        protected virtual void OnAvailableBaseCurrentChanged(AvailableBaseCurrentEventArgs availableBaseCurrentEventArgs)
        {
            AvailableBaseCurrentChanged?.Invoke(this, availableBaseCurrentEventArgs);
        }
        private CurrentValue DoCalculate()
        {
            // Base load is the worst phase minus what the charge points draw. For example, with a
            // 30 A ceiling, a 20 A worst phase and 12 A at the charge points, the base load is 8 A
            // and 22 A is available. A negative base load is capped at the ceiling by Min. Nothing
            // bounds the result from below, so a base load above the ceiling gives a negative
            // value.
            var baseLoad = _lastWorstPhase - _currentSum;
            return CurrentValue.Min(_maxCurrent - baseLoad, _maxCurrent);
        }
    }
}
