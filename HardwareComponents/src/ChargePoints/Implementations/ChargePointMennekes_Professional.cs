/*
 * Adapts the Bender-based charge point to the Mennekes Professional model, keeping the base
 * behaviour except that car ID notifications are refused.
 */
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;

using ModbusCommunicationManager;

using Schedulers;

using System;

using Timers;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Specific Implementation of <see cref="ChargePointBenderBase"/>.
    /// </summary>
    public sealed class ChargePointMennekes_Professional : ChargePointBenderBase
    {
        /// <summary>
        /// Hands the optional dependencies to the base as given and passes null as the base
        /// constructor's last argument.
        /// </summary>
        public ChargePointMennekes_Professional(
            ChargePointParameters p,
            IScheduler? scheduler = null,
            ITimer? connectingTimer = null,
            IChargingCurrentSetpointZeroCurrentManager? setpointZeroCurrentManager = null)
            : base(p, scheduler, connectingTimer, setpointZeroCurrentManager, null)
        {
        }

        /// <summary>
        /// Mennekes Professional Charge Point does not support this event.
        /// </summary>
        public override event EventHandler<CarIDEventArgs> CarIDChanged
        {
            // Attaching or detaching a handler throws NotSupportedException, so code using the
            // base type must not subscribe to CarIDChanged for this model.
            add => throw new NotSupportedException();

            remove => throw new NotSupportedException();
        }
    }
}
