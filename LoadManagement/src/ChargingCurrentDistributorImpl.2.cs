using System.Collections.Generic;
using System.Linq;
using UnitValues;

namespace LoadManagement
{
    public partial class ChargingCurrentDistributorImpl
    {
        /// <summary>
        /// Current above the minimum given to each allowed slot during one Calculate; the setpoints
        /// are raised once at the end (DistributeLeftOvers), so a slot never sees intermediate values.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _extraCurrents = new Dictionary<uint, CurrentValue>();

        private void SetChargepointsToMinLimit(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints)
        {
            foreach (var chargepoint in chargepoints)
            {
                OnChargingCurrentChanged(chargepoint.Key, chargepoint.Value.Limit.Min);
            }
        }

        private static CurrentValue SumMinCurrentFromAllChargepoints(IEnumerable<KeyValuePair<uint, ChargePoint>> chargepoints)
        {
            return chargepoints.Aggregate(CurrentValue.CurrentZero, (sum, chargepoint) => sum + chargepoint.Value.Limit.Min);
        }

        /// <summary>
        /// The prioritized slot (if allowed) gets as much as it can take up to its maximum first.
        /// </summary>
        private void DistributeToPrioChargepoint(DistributionData data, uint slot)
        {
            foreach (var chargepoint in data.Chargepoints.Where(cp => cp.Key == slot))
            {
                Give(data, chargepoint.Key, CurrentValue.Min(data.Current, Headroom(chargepoint)));
            }
        }

        /// <summary>
        /// Equal share of the rest for every allowed slot below its maximum, each capped at its maximum.
        /// </summary>
        private void DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(DistributionData data)
        {
            var open = data.Chargepoints.Where(HasHeadroom).ToList();
            if (open.Count == 0 || !HasCurrent(data))
            {
                return;
            }

            var share = data.Current / open.Count;
            foreach (var chargepoint in open)
            {
                Give(data, chargepoint.Key, CurrentValue.Min(share, Headroom(chargepoint)));
            }
        }

        /// <summary>
        /// What capped slots left over is shared again among the others, then every allowed slot
        /// gets its minimum plus its share.
        /// </summary>
        private void DistributeLeftOvers(DistributionData data)
        {
            while (HasCurrent(data) && data.Chargepoints.Any(HasHeadroom))
            {
                DistributeMaxCurrentIfMoreAvailableAndAdaptNewAvailableCurrent(data);
            }

            foreach (var chargepoint in data.Chargepoints)
            {
                OnChargingCurrentChanged(chargepoint.Key, chargepoint.Value.Limit.Min + Extra(chargepoint.Key));
            }

            _extraCurrents.Clear();
        }

        private void Give(DistributionData data, uint slot, CurrentValue current)
        {
            _extraCurrents[slot] = Extra(slot) + current;
            data.Current -= current;
        }

        private CurrentValue Extra(uint slot)
        {
            return _extraCurrents.TryGetValue(slot, out var extra) ? extra : CurrentValue.CurrentZero;
        }

        private CurrentValue Headroom(KeyValuePair<uint, ChargePoint> chargepoint)
        {
            return chargepoint.Value.DiffCurrent - Extra(chargepoint.Key);
        }

        // CurrentValue.Equals has a 10 µA tolerance, so rounding rests count as nothing.
        private bool HasHeadroom(KeyValuePair<uint, ChargePoint> chargepoint)
        {
            var headroom = Headroom(chargepoint);
            return headroom > CurrentValue.CurrentZero && !headroom.Equals(CurrentValue.CurrentZero);
        }

        private static bool HasCurrent(DistributionData data)
        {
            return data.Current > CurrentValue.CurrentZero && !data.Current.Equals(CurrentValue.CurrentZero);
        }
    }
}
