/*
 * Checks the slot current limits, builds a ChargingCurrentDistributorImpl with or without a
 * prioritized slot, and passes allowance and base current changes on to it. ChargingCurrentChanged
 * events from the implementation are raised again by this object, with the slot number as sender.
 * A configure call, or the constructor that takes an implementation, must come before the change
 * methods, which otherwise throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using HardwareComponents;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using UnitValues;
using HardwareComponentsShared.Events;

namespace LoadManagement
{
    public class ChargingCurrentDistributor : IChargingCurrentDistributor, IChargingCurrentDistributorImplementation, IDisposable
    {
        public ChargingCurrentDistributor()
        {
        }

        public ChargingCurrentDistributor(IChargingCurrentDistributorImplementation impl)
        {
            SetupImpl(impl);
        }

        /// <summary>
        /// Limits are checked before the prioritized slot. A null or empty dictionary therefore
        /// fails with its own exception before any priority lookup.
        /// </summary>
        public void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot)
        {
            CheckCurrentLimits(currentLimits);
            CheckPrioSanity(prioritizedSlot, ref currentLimits);

            SetupImpl(new ChargingCurrentDistributorImpl(currentLimits, prioritizedSlot));

        }

        public void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits)
        {
            CheckCurrentLimits(currentLimits);

            SetupImpl(new ChargingCurrentDistributorImpl(currentLimits));
        }

        /// <summary>
        /// Throws until a configure method or the constructor that takes an implementation has set
        /// _impl.
        /// </summary>
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            if (_impl == null)
            {
                throw new InvalidOperationException("Not configured yet.");
            }

            _impl.ChargePointAllowanceChanged(slot, allowance);
        }

        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            if (_impl == null)
            {
                throw new InvalidOperationException("Not configured yet.");
            }

            _impl.AvailableBaseCurrentChanged(baseCurrent);
        }

        public event EventHandler<CurrentEventArgs> ChargingCurrentChanged;

        protected virtual void OnChargingCurrentChanged(uint slot, CurrentEventArgs e)
        {
            ChargingCurrentChanged?.Invoke(slot, e);
        }

        /// <summary>
        /// Slot 0 is always rejected. Any other slot is accepted only if the limits hold an entry
        /// for it, e.g. priority slot 3 with limits for slots 1 and 2 throws.
        /// </summary>
        private static void CheckPrioSanity(uint prioritizedSlot, ref Dictionary<uint, CurrentLimits> currentLimits)
        {
            if (prioritizedSlot == 0)
            {
                throw new InvalidOperationException($"Invalid slot for prioritized slot: {prioritizedSlot}");
            }

            if (currentLimits.ContainsKey(prioritizedSlot) == false)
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

            if (currentLimits.Count == 0)
            {
                throw new InvalidOperationException("Current limits must not be empty");
            }
        }

        /// <summary>
        /// Stores the implementation and subscribes the forwarder. Dispose removes this
        /// subscription from the stored implementation.
        /// </summary>
        private void SetupImpl(IChargingCurrentDistributorImplementation impl)
        {
            _impl = impl;
            _impl.ChargingCurrentChanged += ForwardChargingCurrent;
        }

        #region Boring code. Then again, just forwarding-code.
        private IChargingCurrentDistributorImplementation _impl;

        /// <summary>
        /// ChargingCurrentDistributorImpl raises its event with the slot number boxed as sender, so
        /// this cast recovers the slot. The slot then becomes the sender of this object's own
        /// event.
        /// </summary>
        private void ForwardChargingCurrent(object sender, CurrentEventArgs args)
        {
            var slot = (uint) sender;
            OnChargingCurrentChanged(slot, args);
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            if (_impl != null)
            {
                _impl.ChargingCurrentChanged -= ForwardChargingCurrent;
            }
        }
        #endregion
    }
}
