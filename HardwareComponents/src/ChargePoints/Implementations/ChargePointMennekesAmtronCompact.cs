using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;

using Schedulers;


using Timers;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// MennekesAmtronBase: use if new devices with new control board will come in the future
    /// </summary>
    public class ChargePointMennekesAmtronCompact : ChargePointMennekesAmtronBase
    {
        /// <summary>
        /// Adds nothing to the base class; the scheduler, timer and detector are optional and
        /// passed through unchanged.
        /// </summary>
        public ChargePointMennekesAmtronCompact(
            ChargePointParameters p,
            IScheduler? scheduler = null,
            ITimer? connectingTimer = null, IChargePointMennekesAmtronBasePhaseSwitchStateDetector? phaseSwitchStateDetector = null)
            : base(p, scheduler, connectingTimer, phaseSwitchStateDetector)
        {
        }
    }
}
