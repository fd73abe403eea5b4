/*
 * Wraps another electric meter and presents it with its phases reordered according to a fixed
 * phase rotation. Commands, Dispose and all sum, highest-phase, energy, connection and error
 * events pass straight through to the wrapped meter. Subscriptions to the per-phase current and
 * power events are redirected: Rotate maps the requested phase, and the handler is attached
 * directly to the matching event of the wrapped meter, which later invokes it with its own
 * arguments. The rotation is fixed at construction, so add and remove compute the same target
 * phase, and an unsubscribe reaches the event that the subscribe used.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
#nullable enable
using UnitValues;
using Phase = HardwareComponentsShared.DataTypes.Phase;

namespace HardwareComponents.ElectricMeters {
    public class ElectricMeterWithPhaseRotation : IElectricMeter {
        private readonly IElectricMeter               _electricMeter;
        private readonly PhaseRotation _phaseRotation;

        /// <summary>
        /// The rotation cannot be changed after construction, which keeps every add and its later
        /// remove aimed at the same inner event.
        /// </summary>
        public ElectricMeterWithPhaseRotation(IElectricMeter electricMeter, PhaseRotation phaseRotation) {
            _electricMeter      = electricMeter;
            _phaseRotation = phaseRotation;
        }

        public Type? GetElectricMeterType() {
            // Reports the runtime type of the wrapped meter, not of this wrapper, so callers see
            // the concrete meter behind the rotation.
            return _electricMeter?.GetType();
        }

        public void SetEnergyConsumptionTotal(EnergyValue value) {
            _electricMeter.SetEnergyConsumptionTotal(value);
        }

        /// <summary>
        /// Sum and highest-phase values do not depend on phase order, so these events need no
        /// remapping.
        /// </summary>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentSumChanged {
            add => _electricMeter.ChargingCurrentSumChanged += value;
            remove => _electricMeter.ChargingCurrentSumChanged -= value;
        }

        public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged {
            add => _electricMeter.ChargingCurrentHighestPhaseValueChanged += value;
            remove => _electricMeter.ChargingCurrentHighestPhaseValueChanged -= value;
        }

        public event EventHandler<CurrentEventArgs>? ChargingCurrentL1Changed {
            add {
                // Example: with rotation L231, a handler for house phase L1 is attached to the
                // wrapped meter's ChargingCurrentL2Changed.
                var phase = Rotate(Phase.L1);
                SubscribeChargingCurrentChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L1);
                // Recomputing the rotation here gives the same phase as the add did, because the
                // rotation field is readonly.
                UnsubscribeChargingCurrentChanged(value, phase);
            }
        }

        public event EventHandler<CurrentEventArgs>? ChargingCurrentL2Changed {
            add {
                var phase = Rotate(Phase.L2);
                SubscribeChargingCurrentChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L2);
                UnsubscribeChargingCurrentChanged(value, phase);
            }
        }

        public event EventHandler<CurrentEventArgs>? ChargingCurrentL3Changed {
            add {
                var phase = Rotate(Phase.L3);
                SubscribeChargingCurrentChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L3);
                UnsubscribeChargingCurrentChanged(value, phase);
            }
        }

        public event EventHandler<PowerEventArgs>? ChargingPowerSumChanged {
            add => _electricMeter.ChargingPowerSumChanged += value;
            remove => _electricMeter.ChargingPowerSumChanged -= value;
        }

        public event EventHandler<PowerEventArgs>? ChargingPowerL1Changed {
            add {
                // Power events are remapped exactly like current events, so the current and power
                // of one house phase come from the same meter phase.
                var phase = Rotate(Phase.L1);
                SubscribeChargingPowerChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L1);
                UnsubscribeChargingPowerChanged(value, phase);
            }
        }

        public event EventHandler<PowerEventArgs>? ChargingPowerL2Changed {
            add {
                var phase = Rotate(Phase.L2);
                SubscribeChargingPowerChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L2);
                UnsubscribeChargingPowerChanged(value, phase);
            }
        }

        public event EventHandler<PowerEventArgs>? ChargingPowerL3Changed {
            add {
                var phase = Rotate(Phase.L3);
                SubscribeChargingPowerChanged(value, phase);
            }
            remove {
                var phase = Rotate(Phase.L3);
                UnsubscribeChargingPowerChanged(value, phase);
            }
        }

        public event EventHandler<EnergyEventArgs>? EnergyConsumptionTotalChanged {
            add => _electricMeter.EnergyConsumptionTotalChanged += value;
            remove => _electricMeter.EnergyConsumptionTotalChanged -= value;
        }

        public event EventHandler<ConnectedEventArgs>? ConnectedChanged {
            add => _electricMeter.ConnectedChanged += value;
            remove => _electricMeter.ConnectedChanged -= value;
        }

        public event EventHandler<ElectricMeterErrorEventArgs>? ElectricMeterErrorChanged {
            add => _electricMeter.ElectricMeterErrorChanged += value;
            remove => _electricMeter.ElectricMeterErrorChanged -= value;
        }

        public event EventHandler<ElectricMeterCommErrorEventArgs>? CommErrorChanged {
            add => _electricMeter.CommErrorChanged += value;
            remove => _electricMeter.CommErrorChanged -= value;
        }

        public event EventHandler<ElectricMeterReachableErrorEventArgs>? ReachableErrorChanged {
            add => _electricMeter.ReachableErrorChanged += value;
            remove => _electricMeter.ReachableErrorChanged -= value;
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped meter as well.
        /// </summary>
        public void Dispose() {
            _electricMeter.Dispose();
        }

        public void InitModbusConnection(IModbusCommunicationManager commManager) {
            _electricMeter.InitModbusConnection(commManager);
        }

        public void StartConnecting() {
            _electricMeter.StartConnecting();
        }

        public void StopConnecting() {
            _electricMeter.StopConnecting();
        }

        /// <summary>
        /// Maps a house phase to the wrapped meter's phase. L123 keeps it unchanged. L321 maps L1
        /// to L3, L2 to L1 and L3 to L2. L231 maps L1 to L2, L2 to L3 and L3 to L1. Each mapping is
        /// a cyclic shift, so the three phases stay distinct.
        /// </summary>
        private Phase Rotate(Phase housePhase) {
            switch (_phaseRotation) {
                case PhaseRotation.L123:
                    return housePhase;
                case PhaseRotation.L321:
                    return housePhase switch {
                        Phase.L1 => Phase.L3,
                        Phase.L2 => Phase.L1,
                        Phase.L3 => Phase.L2,
                        _        => throw new ArgumentOutOfRangeException(nameof(housePhase), housePhase, null)
                    };
                case PhaseRotation.L231:
                    return housePhase switch {
                        Phase.L1 => Phase.L2,
                        Phase.L2 => Phase.L3,
                        Phase.L3 => Phase.L1,
                        _        => throw new ArgumentOutOfRangeException(nameof(housePhase), housePhase, null)
                    };
                // Any other rotation value throws ArgumentOutOfRangeException, and this happens
                // when a per-phase event is subscribed or unsubscribed, not at construction.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Attaches the handler to the wrapped meter's current event for the already rotated phase.
        /// A phase outside L1 to L3 throws ArgumentOutOfRangeException before anything is attached.
        /// </summary>
        private void SubscribeChargingCurrentChanged(EventHandler<CurrentEventArgs>? value, Phase phase) {
            switch (phase) {
                case Phase.L1:
                    _electricMeter.ChargingCurrentL1Changed += value;
                    break;
                case Phase.L2:
                    _electricMeter.ChargingCurrentL2Changed += value;
                    break;
                case Phase.L3:
                    _electricMeter.ChargingCurrentL3Changed += value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
            }
        }

        /// <summary>
        /// Mirror of SubscribeChargingCurrentChanged. Given the same phase it detaches from the
        /// same inner event, which is what makes removal through the wrapper work.
        /// </summary>
        private void UnsubscribeChargingCurrentChanged(EventHandler<CurrentEventArgs>? value, Phase phase) {
            switch (phase) {
                case Phase.L1:
                    _electricMeter.ChargingCurrentL1Changed -= value;
                    break;
                case Phase.L2:
                    _electricMeter.ChargingCurrentL2Changed -= value;
                    break;
                case Phase.L3:
                    _electricMeter.ChargingCurrentL3Changed -= value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
            }
        }

        /// <summary>
        /// Same dispatch as for current events, applied to the wrapped meter's per-phase power
        /// events.
        /// </summary>
        private void SubscribeChargingPowerChanged(EventHandler<PowerEventArgs>? value, Phase phase) {
            switch (phase) {
                case Phase.L1:
                    _electricMeter.ChargingPowerL1Changed += value;
                    break;
                case Phase.L2:
                    _electricMeter.ChargingPowerL2Changed += value;
                    break;
                case Phase.L3:
                    _electricMeter.ChargingPowerL3Changed += value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
            }
        }

        /// <summary>
        /// Detaches from the per-phase power event that the matching subscribe attached to.
        /// </summary>
        private void UnsubscribeChargingPowerChanged(EventHandler<PowerEventArgs>? value, Phase phase) {
            switch (phase) {
                case Phase.L1:
                    _electricMeter.ChargingPowerL1Changed -= value;
                    break;
                case Phase.L2:
                    _electricMeter.ChargingPowerL2Changed -= value;
                    break;
                case Phase.L3:
                    _electricMeter.ChargingPowerL3Changed -= value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
            }
        }
    }
}
