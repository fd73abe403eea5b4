/*
 * Declares a charge point type that adds nothing to ChargePointBenderBase. Its constructor
 * forwards parameters, scheduler, timer and zero-current manager unchanged, so all behaviour comes
 * from the base class.
 */
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Extensions;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{

    public sealed class ChargePointWaltherWerke_SmartEvo : ChargePointBenderBase
    {

        public ChargePointWaltherWerke_SmartEvo(ChargePointParameters p, Schedulers.IScheduler scheduler = null, Timers.ITimer connectingTimer = null,
            IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null) : base(p, scheduler, connectingTimer, setpointZeroCurrentManager)
        {

        }

    }
}
