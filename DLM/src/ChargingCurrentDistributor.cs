using System;
using System.Collections.Generic;
using DLM.Events;
using HardwareComponents;
using HardwareComponents.Events;
using UnitValues;

namespace DLM
{
    /// <summary>
    /// Wraps the distribution implementation, forwards its calls, and re-raises its per-slot
    /// current events.
    /// </summary>
    public class ChargingCurrentDistributor : Interfaces.IChargingCurrentDistributor, Interfaces.IChargingCurrentDistributorImplementation, IDisposable
    {
        /// <summary>
        /// Construct new instance without configuration. Call <see cref="ConfigureWithPrio"/> or <see cref="ConfigureWithoutPrio"/> afterwards.
        /// </summary>
        public ChargingCurrentDistributor()
        {
        }

        /// <summary>
        /// Construct new instance with configured instance of a <see cref="ChargingCurrentDistributorImpl"/> object.
        /// </summary>
        public ChargingCurrentDistributor(Interfaces.IChargingCurrentDistributorImplementation impl)
        {
            SetupImpl(impl);
        }

        /// <summary>
        /// Stays null until configured, and every call before then throws
        /// InvalidOperationException.
        /// </summary>
        Interfaces.IChargingCurrentDistributorImplementation _impl = null;

        /// <summary>
        /// Configure distribution mechanism with priority.
        /// </summary>
        public void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot)
        {
            CheckCurrentLimits(currentLimits);
            // The priority slot must be non-zero and must have limits, otherwise distribution
            // would look up a missing slot.
            CheckPrioSanity(prioritizedSlot, ref currentLimits);

            SetupImpl(new ChargingCurrentDistributorImpl(currentLimits, prioritizedSlot));
        }

        /// <summary>
        /// Configure distribution mechanism without priority (all chargepoints will be charged equally).
        /// </summary>
        public void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits)
        {
            CheckCurrentLimits(currentLimits);

            SetupImpl(new ChargingCurrentDistributorImpl(currentLimits));
        }

        /// <summary>
        /// If the chargepoint is not allowed to charge, it is set to minimum charging current.
        /// </summary>
        /// <param name="slot">slot to configure</param>
        /// <param name="allowance">if the chargepoint charging allowance</param>
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            if (_impl == null) throw new InvalidOperationException("Not configured yet.");
            _impl.ChargePointAllowanceChanged(slot, allowance);
        }

        /// <summary>
        /// Called whenever the distributor was in evaluation of not allowed chargepoints and the
        /// amount changes for uncontrolled loading.
        /// </summary>
        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            if (_impl == null) throw new InvalidOperationException("Not configured yet.");
            _impl.AvailableBaseCurrentChanged(baseCurrent);
        }

        /// <summary>
        /// Emitted whenever a charging current distribution has been evaluated.
        /// </summary>
        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(uint slot, ChargingCurrentEventArgs e)
        {
            ChargingCurrentChanged?.Invoke(slot, e);
        }

        /// <summary>
        /// The dictionary is only read here, even though it is passed by ref.
        /// </summary>
        private static void CheckPrioSanity(uint prioritizedSlot, ref Dictionary<uint, CurrentLimits> currentLimits)
        {
            if (prioritizedSlot == 0)
            {
                throw new InvalidOperationException($"Invalid slot for prioritized slot: {prioritizedSlot}");
            }
            if (!currentLimits.ContainsKey(prioritizedSlot))
            {
                throw new InvalidOperationException($"Current limits does not contain value fo prioritized slot {prioritizedSlot}");
            }
        }

        private static void CheckCurrentLimits(Dictionary<uint, CurrentLimits> currentLimits)
        {
            if (currentLimits == null)
            {
                throw new ArgumentNullException(nameof(currentLimits));
            }

            // An empty limits map is rejected before any implementation is built.
            if (currentLimits.Count == 0)
            {
                throw new InvalidOperationException("Current limits must not be empty");
            }
        }

        /// <summary>
        /// Calling a Configure method again swaps the implementation without unsubscribing the
        /// earlier one, which then keeps forwarding if it still raises events.
        /// </summary>
        private void SetupImpl(Interfaces.IChargingCurrentDistributorImplementation impl)
        {
            _impl = impl;
            _impl.ChargingCurrentChanged += ForwardChargingCurrent;
        }

        private void ForwardChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            // The implementation raises events with the slot number as sender, so this cast relies
            // on that convention.
            var slot = (uint)sender;
            OnChargingCurrentChanged(slot, args);
        }

        public void Dispose()
        {
            if (_impl != null)
            {
                _impl.ChargingCurrentChanged -= ForwardChargingCurrent;
            }
        }
    }

}
