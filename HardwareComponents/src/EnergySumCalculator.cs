/*
 * Collects per-phase energies and provides their sum. The sum is computed from the phases until a
 * value is assigned to it directly, after which the assigned value is returned.
 */
using System;

// ReSharper disable RedundantExtendsListEntry

using UnitValues;

namespace HardwareComponents {
    public class EnergySumCalculator {
        private EnergyValue _energySum;

        public EnergySumCalculator() {
            _returnEnergySum = CalculateEnergySum;
        }

        public EnergyValue EnergySum {
            get => _returnEnergySum();
            set {
                _energySum        = value;
                // Once set, the sum no longer follows later changes to EnergyL1, EnergyL2 or
                // EnergyL3.
                _returnEnergySum  = () => _energySum;
            }
        }

        /// <summary>
        /// Phases start as NaN, which the sum treats as absent.
        /// </summary>
        public EnergyValue EnergyL1 { get; set; } = EnergyValue.EnergyNaN;

        public EnergyValue EnergyL2 { get; set; } = EnergyValue.EnergyNaN;

        public EnergyValue EnergyL3 { get; set; } = EnergyValue.EnergyNaN;

        #region Energy

        private delegate EnergyValue EnergyValueDelegate();

        private EnergyValueDelegate _returnEnergySum;

        /// <summary>
        /// Sums the non-NaN phases and returns NaN only if all three are NaN. For example, 2, NaN
        /// and 3 give 5.
        /// </summary>
        private EnergyValue CalculateEnergySum() {
            var sum        = EnergyValue.EnergyZero;
            var nanCounter = 0;
            foreach (var curr in new [] {EnergyL1, EnergyL2, EnergyL3}) {
                if (curr == null) throw new NotSupportedException();

                if (curr.IsNaN) {
                    nanCounter++;
                    continue;
                }

                sum += curr;
            }

            return nanCounter == 3 ? EnergyValue.EnergyNaN : sum;
        }

        #endregion
    }
}
