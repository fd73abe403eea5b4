/*
 * Splits an available base current among configured charge point slots, each with a min and a max
 * limit. The whole split is recomputed whenever a slot's allowance or the base current changes.
 * Slots that are not allowed are set to their minimum, and the minimums of allowed slots are
 * reserved first. What remains passes in turn through the priority step, the max-current step and
 * the leftover step. Results are raised through ChargingCurrentChanged with the slot number as
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HardwareComponents;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using UnitValues;

namespace LoadManagement
{
    public partial class ChargingCurrentDistributorImpl : IChargingCurrentDistributorImplementation
    {
        private class ChargePoint
        {
            public readonly CurrentLimits Limit;
            /// <summary>
            /// Span between the limits, computed once at construction, e.g. limits of 6 A to 16 A
            /// give 10 A.
            /// </summary>
            public readonly CurrentValue DiffCurrent;
            public bool Allowed;

            public ChargePoint(CurrentLimits limit, CurrentValue diffCurrent)
            {
                Limit = limit;
                DiffCurrent = diffCurrent;
                Allowed = false;
            }
        }

        private class DistributionData
        {
            public IEnumerable<KeyValuePair<uint, ChargePoint>> Chargepoints { get; set; }
            public CurrentValue Current { get; set; }

            public DistributionData(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints, CurrentValue current)
            {
                Chargepoints = chargepoints;
                Current = current;
            }
        }

        private readonly Action<DistributionData> _priorityDistribution;

        private readonly Dictionary<uint, ChargePoint> _chargepoints = new Dictionary<uint, ChargePoint>();
        private CurrentValue _baseCurrent = CurrentValue.CurrentZero;

        public ChargingCurrentDistributorImpl(Dictionary<uint, CurrentLimits> limits, uint? slotWithPriority = null)
        {
            if (slotWithPriority != null)
            {
                // Captures the priority slot in a lambda, so Calculate calls one delegate in
                // either case. Without a priority slot, the no-op DistributeToVoid takes its
                // place.
                _priorityDistribution = val => DistributeToPrioChargepoint(val, slotWithPriority.Value);
            }
            else
            {
                _priorityDistribution = DistributeToVoid;
            }

            foreach (var pair in limits)
            {
                _chargepoints.Add(pair.Key, new ChargePoint(pair.Value, pair.Value.Max - pair.Value.Min));
            }
        }

        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            // The indexer throws KeyNotFoundException for a slot that is not in the configured
            // limits. Any allowance other than Allowed counts as not allowed.
            _chargepoints[slot].Allowed = allowance == Allowance.Allowed;
            Calculate();
        }

        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            _baseCurrent = baseCurrent;
            Calculate();
        }

        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(uint slot, CurrentValue current)
        {
            ChargingCurrentChanged?.Invoke(slot, new HardwareComponentsShared.Events.CurrentEventArgs(current));
        }

        private void Calculate()
        {
            // First thing: Set all not allowed to their min values, and update baseCurrent accordingly
            SetChargepointsToMinLimit(_chargepoints.Where(l => !l.Value.Allowed));

            var allowedChargepoints = _chargepoints.Where(l => l.Value.Allowed);
            // E.g. a base current of 32 A with two allowed slots at 6 A minimum leaves 20 A for
            // the later steps.
            var currentAfterSubtractingMin = _baseCurrent - SumMinCurrentFromAllChargepoints(allowedChargepoints);
            var data = new DistributionData(allowedChargepoints, currentAfterSubtractingMin);

            // If the minimums use up or exceed the base current, allowed slots also stay at their
            // minimum and no later step runs.
            if (data.Current <= CurrentValue.CurrentZero)
            {
                SetChargepointsToMinLimit(data.Chargepoints);
                return;
            }

            _priorityDistribution(data);

            DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(data);

            DistributeLeftOvers(data);
        }

        private void DistributeToVoid(DistributionData toBeDistributed)
        {
        }
    }
}
