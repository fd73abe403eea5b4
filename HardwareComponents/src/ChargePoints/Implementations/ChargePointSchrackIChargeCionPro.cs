/*
 * Declares the I-CHARGE CION PRO charge point as a sealed ChargePointBenderBase that adds no
 * behaviour of its own.
 */
using Schedulers;
using Timers;
using HardwareComponents.Interfaces.ChargePoints;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Represents the I-CHARGE CION PRO wallbox
    /// </summary>
    /// <seealso cref="HardwareComponents.ChargePoints.Implementations.ChargePointBenderBase" />
    public sealed class ChargePointSchrackIChargeCionPro : ChargePointBenderBase
    {
        /// <summary>
        /// Passes the parameters, the optional scheduler, the connecting timer and the setpoint
        /// manager unchanged to the base constructor.
        /// </summary>
        public ChargePointSchrackIChargeCionPro(ChargePointParameters p,
                                                IScheduler scheduler = null, ITimer connectingTimer = null,
                                                IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null) :
            base(p, scheduler, connectingTimer, setpointZeroCurrentManager)
        { }
    }
}
