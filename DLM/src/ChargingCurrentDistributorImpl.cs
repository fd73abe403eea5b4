using System;
using System.Collections.Generic;
using System.Linq;
using DLM.Events;
using DLM.Interfaces;
using HardwareComponents;
using HardwareComponents.Events;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Distribute amount of current between chargepoints with limit and priority.
    /// </summary>
    public partial class ChargingCurrentDistributorImpl : IChargingCurrentDistributorImplementation
    {
        private readonly Action<DistributionData> _priorityDistribution;
        private readonly Dictionary<uint, ChargePoint> _chargepoints = new Dictionary<uint, ChargePoint>();
        private CurrentValue _baseCurrent = CurrentValue.CurrentZero;

        /// <summary>
        /// Generate distributor
        /// </summary>
        /// <param name="limits">Limits for the slots. Key: slot, Value: limits</param>
        /// <param name="slotWithPriority">Primary priority slot</param>
        public ChargingCurrentDistributorImpl(Dictionary<uint, CurrentLimits> limits, uint? slotWithPriority = null)
        {
            // Without a priority slot the priority step does nothing, and all remaining current is
            // shared equally.
            if (slotWithPriority != null)
            {
                _priorityDistribution = toBeDistributed => DistributeToPrioChargepoint(toBeDistributed, slotWithPriority.Value);
            }
            else
            {
                _priorityDistribution = DistributeToVoid;
            }

            foreach (var entry in limits)
            {
                // DiffCurrent is the range above the minimum a slot can take, for example max 16 A
                // and min 6 A give 10 A.
                _chargepoints.Add(entry.Key, new ChargePoint(entry.Value, entry.Value.Max - entry.Value.Min));
            }
        }

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(uint slot, CurrentValue current)
        {
            ChargingCurrentChanged?.Invoke(slot, new ChargingCurrentEventArgs(current));
        }

        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            // Throws KeyNotFoundException for a slot that was not given limits at construction.
            _chargepoints[slot].Allowed = allowance == Allowance.Allowed;
            Calculate();
        }

        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            _baseCurrent = baseCurrent;
            Calculate();
        }

        private void Calculate()
        {
            // Set all not allowed to minimum value
            SetChargepointsToMinLimit(_chargepoints.Where(l => !l.Value.Allowed));

            // Get allowed chargepoints
            var allowedChargepoints = _chargepoints.Where(l => l.Value.Allowed);
            // Gather current after subtraction all minimum values of allowed ones from provided base current
            var currentAfterSubtractingMin = _baseCurrent - SumMinCurrentFromAllChargepoints(allowedChargepoints);

            // Prepare current distribution based on remaining current and chargepoints
            var toBeDistributedDiff = new DistributionData(allowedChargepoints, currentAfterSubtractingMin);

            // Set everything to min charging current if all is used
            if (toBeDistributedDiff.Current <= CurrentValue.CurrentZero)
            {
                // When the minimums already use or exceed the base current, allowed slots also get
                // only their minimum.
                SetChargepointsToMinLimit(toBeDistributedDiff.Chargepoints);
                return;
            }

            // Apply prioritization of a particular chargepoint 
            _priorityDistribution(toBeDistributedDiff);

            // Check if there is left current after distributing the charge and distribute it equally
            DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(toBeDistributedDiff);

            // Check if there is more after equal distribution due to limits of some chargepoints and distribute it equally
            DistributeLeftOvers(toBeDistributedDiff);
        }

        private void DistributeToVoid(DistributionData toBeDistributed)
        {
        }

        private class ChargePoint
        {
            public readonly CurrentLimits Limit;
            public readonly CurrentValue DiffCurrent;
            public bool Allowed;

            public ChargePoint(CurrentLimits limit, CurrentValue diffCurrent)
            {
                Limit = limit;
                DiffCurrent = diffCurrent;
                // Every charge point starts not allowed, so it receives its minimum until an
                // allowance arrives.
                Allowed = false;
            }
        }

        private class DistributionData
        {
            /// <summary>
            /// Holds a lazy Where query over the charge points, so it reflects current Allowed
            /// flags each time it is enumerated.
            /// </summary>
            public IEnumerable<KeyValuePair<uint, ChargePoint>> Chargepoints { get; set; }
            public CurrentValue Current { get; set; }

            public DistributionData(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints, CurrentValue current)
            {
                Chargepoints = chargepoints;
                Current = current;
            }
        }
    }
}
