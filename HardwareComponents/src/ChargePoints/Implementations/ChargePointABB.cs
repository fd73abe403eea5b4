/*
 * Defines a sealed ABB charge point type whose constructor passes its parameters, optional
 * scheduler and connecting timer unchanged to the Keba base.
 */
using HardwareComponents.ChargePoints.Implementations;
using Schedulers;
using Timers;

namespace HardwareComponents.ChargePoints.Implementations
{
    public sealed class ChargePointABB : ChargePointKebaBase
    {
        public ChargePointABB(ChargePointParameters p,  IScheduler? scheduler = null, ITimer? connectingTimer = null)
            : base(p, scheduler, connectingTimer)
        {
        }
    }
}
