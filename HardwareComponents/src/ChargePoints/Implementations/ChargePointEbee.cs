/*
 * Defines a charge point variant that adds nothing to the Bender base class. It passes the
 * parameters, scheduler, connecting timer and zero-current manager through, with null as the last
 * base argument.
 */
using HardwareComponents.Interfaces.ChargePoints;
using Schedulers;
using Timers;
namespace HardwareComponents.ChargePoints.Implementations
{
    public sealed class ChargePointEbee : ChargePointBenderBase
    {
        public ChargePointEbee(ChargePointParameters p, IScheduler? scheduler = null, ITimer? connectingTimer = null, IChargingCurrentSetpointZeroCurrentManager? setpointZeroCurrentManager = null) : base(p, scheduler, connectingTimer, setpointZeroCurrentManager, null)
        {
        }
    }
}
