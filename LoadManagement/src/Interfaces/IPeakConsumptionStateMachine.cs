using System;
using LoadManagement.Events;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// This interface defines a contract to signal information to a Peak-Consumption state machine.
    /// When this component is notified about a peak consumer activity, it will change its
    /// state to ?LockAcquired?.
    /// In this state, peak consumers may start their consumption and it needs to hold the corresponding lock.
    /// <br/>
    /// If this component is notified by a SignalSmartMeterReading notification, it will change its state depending
    /// on the current state.
    /// When currently no peak consumer is active, it will change its state to IdleCanReleaseLock and starts a
    /// configurable timer. When the timer expires, the lock may be released.
    /// <br/>
    /// If another peak consumer becomes active, the state machine will change to the LockAcquired state again.
    /// Maber the peak consumer list is not empty, but none of the chargepoint is actiually charging (max temperature /
    /// phase switch / etc). Then the peak consumption should also switch to idle (wait for lock release timeout).
    /// <br/>
    /// If no peak consumer is active anymore we start a timer and check, if some peak consumer ask for lock again.
    /// If during the timeout no peak consumer need the lock anymore, we change the state to IdleCanReleaseLock and
    /// may release the lock.
    /// </summary>
    public interface IPeakConsumptionStateMachine
    {
        /// <summary>
        /// With no peak consumer charging, even if the consumer list is not empty, a reading moves
        /// to IdleCanReleaseLock and starts the release timer.
        /// </summary>
        void SignalSmartMeterReading();
        /// <summary>
        /// True returns to LockAcquired even during the timeout, so a consumer asking again keeps
        /// the lock.
        /// </summary>
        void PeakConsumerLockChanged(bool isLockActive);

        /// <summary>
        /// The lock may be released only after the timer expires.
        /// </summary>
        event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;
    }
}
