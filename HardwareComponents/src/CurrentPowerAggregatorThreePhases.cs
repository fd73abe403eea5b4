/*
 * Holds per-phase currents and powers for three phases plus their sums, and computes any value
 * that was never assigned from the others when it is read. Each property reads through a private
 * delegate. The constructor installs derivations, and a setter replaces that delegate with one
 * that returns the stored field, so an assigned value stays fixed from then on. An unset phase
 * current is converted from that phase's stored power field and vice versa, and an unset sum adds
 * up the three phase getters.
 */
using System;
using System.Linq;
using UnitValues;

// ReSharper disable RedundantExtendsListEntry

namespace HardwareComponents {
    public class CurrentPowerAggregatorThreePhases {
        /// <summary>
        /// All stored fields start as NaN, and the sum calculations treat NaN phases as absent.
        /// </summary>
        private CurrentValue _currentL1 = CurrentValue.CurrentNaN;
        private CurrentValue _currentL2 = CurrentValue.CurrentNaN;
        private CurrentValue _currentL3 = CurrentValue.CurrentNaN;
        private CurrentValue _currentSum = CurrentValue.CurrentNaN;
        private PowerValue _powerL1 = PowerValue.PowerNaN;
        private PowerValue _powerL2 = PowerValue.PowerNaN;
        private PowerValue _powerL3 = PowerValue.PowerNaN;
        private PowerValue _powerSum = PowerValue.PowerNaN;

        public CurrentPowerAggregatorThreePhases() {
            // An unset current is derived from the stored power of the same phase on every read,
            // so later power assignments are reflected until a current is assigned.
            _returnCurrentL1 = () => {
                // The lambdas read the fields, not the properties, so an unset current and an
                // unset power of the same phase cannot call each other in a loop.
                return new CurrentValue(_powerL1);
            };
            _returnCurrentL2 = () => {
                return new CurrentValue(_powerL2);
            };
            _returnCurrentL3 = () => {
                return new CurrentValue(_powerL3);
            };
            // The sum reads the phase properties, so on each read it follows whichever phase
            // values are assigned or derived at that moment.
            _returnCurrentSum = CalculateCurrentSum;
            // An unset power is derived from the stored current of the same phase on every read
            // the same way. If neither current nor power was ever set, the NaN default is converted.
            _returnPowerL1 = () => {
                return new PowerValue(_currentL1);
            };
            _returnPowerL2 = () => {
                return new PowerValue(_currentL2);
            };
            _returnPowerL3 = () => {
                return new PowerValue(_currentL3);
            };
            _returnPowerSum = CalculatePowerSum;
        }

        public CurrentValue CurrentL1 {
            get => _returnCurrentL1();
            set {
                _currentL1          = value;
                // From here on the getter returns the stored field, and nothing in the class
                // switches it back to derivation.
                _returnCurrentL1    = () => _currentL1;
            }
        }

        public CurrentValue CurrentL2 {
            get => _returnCurrentL2();
            set {
                _currentL2          = value;
                _returnCurrentL2    = () => _currentL2;
            }
        }

        public CurrentValue CurrentL3 {
            get => _returnCurrentL3();
            set {
                _currentL3          = value;
                _returnCurrentL3    = () => _currentL3;
            }
        }

        public CurrentValue CurrentSum {
            get => _returnCurrentSum();
            set {
                _currentSum         = value;
                _returnCurrentSum   = () => _currentSum;
            }
        }
        /// <summary>
        /// Reads each phase through its getter and takes the largest with LINQ Max. A phase whose
        /// getter throws NotSupportedException stays null, and Max skips null entries.
        /// </summary>
        public CurrentValue CurrentHighestPhase {
            get {
                // All values which don't exist should be excluded. This is not an error.
                // ReSharper disable once JoinDeclarationAndInitializer
                CurrentValue? currentL1 = null;
                // ReSharper disable once JoinDeclarationAndInitializer
                CurrentValue? currentL2 = null;
                // ReSharper disable once JoinDeclarationAndInitializer
                CurrentValue? currentL3 = null;

                try {
                    currentL1 = CurrentL1;
                } catch (NotSupportedException) {}

                try {
                    currentL2 = CurrentL2;
                } catch (NotSupportedException) {}

                try {
                    currentL3 = CurrentL3;
                } catch (NotSupportedException) {}
                
                // If all three entries are null, Max returns null.
                return new CurrentValue?[] {currentL1, currentL2, currentL3}.Max()!;
            }
        }

        public PowerValue PowerL1 {
            get => _returnPowerL1();
            set {
                _powerL1        = value;
                _returnPowerL1  = () => _powerL1;
            }
        }

        public PowerValue PowerL2 {
            get => _returnPowerL2();
            set {
                _powerL2        = value;
                _returnPowerL2  = () => _powerL2;
            }
        }

        public PowerValue PowerL3 {
            get => _returnPowerL3();
            set {
                _powerL3        = value;
                _returnPowerL3  = () => _powerL3;
            }
        }

        public PowerValue PowerSum {
            get => _returnPowerSum();
            set {
                _powerSum        = value;
                _returnPowerSum  = () => _powerSum;
            }
        }

        /// <summary>
        /// Signature of the per-property getter sources. With one delegate field per current and
        /// power property, a setter can swap the source without changing the getter.
        /// </summary>
        private delegate CurrentValue CurrentValueDelegate();

        private CurrentValueDelegate _returnCurrentL1;
        private CurrentValueDelegate _returnCurrentL2;
        private CurrentValueDelegate _returnCurrentL3;
        private CurrentValueDelegate _returnCurrentSum;

        /// <summary>
        /// Adds the non-NaN phase currents and counts the NaN ones, returning NaN only when all
        /// three are NaN. Example: L1 = 10, L2 = NaN, L3 = 6 gives 16, and a single valid phase
        /// gives that phase's value.
        /// </summary>
        private CurrentValue CalculateCurrentSum() {
            var sum        = CurrentValue.CurrentZero;
            var nanCounter = 0;
            foreach (var curr in new [] {CurrentL1, CurrentL2, CurrentL3}) {
                // A null phase value stops the sum with NotSupportedException instead of being
                // treated like NaN.
                if (curr == null) throw new NotSupportedException();

                if (curr.IsNaN) {
                    nanCounter++;
                    continue;
                }

                sum += curr;
            }

            return nanCounter == 3 ? CurrentValue.CurrentNaN : sum;
        }

        private delegate PowerValue PowerValueDelegate();

        private PowerValueDelegate _returnPowerL1;
        private PowerValueDelegate _returnPowerL2;
        private PowerValueDelegate _returnPowerL3;
        private PowerValueDelegate _returnPowerSum;

        /// <summary>
        /// Works like CalculateCurrentSum but on the three power getters, which for unset phases
        /// may themselves be converted from stored currents.
        /// </summary>
        private PowerValue CalculatePowerSum() {
            var sum        = PowerValue.PowerZero;
            var nanCounter = 0;
            foreach (var power in new [] {PowerL1, PowerL2, PowerL3}) {
                if (power == null) throw new NotSupportedException();

                if (power.IsNaN) {
                    nanCounter++;
                    continue;
                }

                sum += power;
            }

            return nanCounter == 3 ? PowerValue.PowerNaN : sum;
        }
    }
}
