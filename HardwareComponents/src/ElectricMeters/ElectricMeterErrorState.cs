/*
 * Combines an internal flag, a not-reachable flag and a set of per-identifier communication errors
 * into one HasError value, recomputed after every change.
 */
using System.Collections.Generic;
using HardwareComponents.Interfaces.ElectricMeters;

namespace HardwareComponents.ElectricMeters {
    public class ElectricMeterErrorState : IElectricMeterErrorState {
        public ElectricMeterErrorState() {
            Evaluate();
        }

        private bool _internalError;
        /// <summary>
        /// Starts as true, so a new instance reports an error until SetNotReachableError(false) is
        /// called.
        /// </summary>
        private bool _notReachableError = true;
        private readonly List<ushort> _commErrorsByIdentifier = new();

        public void SetInternalError(bool value) {
            _internalError = value;
            Evaluate();
        }

        public void SetNotReachableError(bool value) {
            _notReachableError = value;
            Evaluate();
        }

        /// <summary>
        /// The list never holds an identifier twice, so one clear per identifier is enough, and
        /// clearing an identifier that is not in the list changes nothing.
        /// </summary>
        public void SetCommErrorByIdentifier(ushort identifier, bool value) {
            if (value) {
                if (!_commErrorsByIdentifier.Contains(identifier)) {
                    _commErrorsByIdentifier.Add(identifier);
                }
            } else {
                _commErrorsByIdentifier.Remove(identifier);
            }

            Evaluate();
        }

        private void Evaluate() {
            HasError = _internalError ||
                       _notReachableError ||
                       _commErrorsByIdentifier.Count > 0;
        }

        public bool HasError { get; private set; }
    }
}
