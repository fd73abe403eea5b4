/*
 * Declares the Spelsberg Wallbox Smart Pro as a sealed ChargePointBenderBase with no behaviour of
 * its own.
 */
using Schedulers;
using Timers;
using HardwareComponents.Interfaces.ChargePoints;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Represents the Spelsberg Wallbox Smart Pro
    /// </summary>
    /// <seealso cref="HardwareComponents.ChargePoints.Implementations.ChargePointBenderBase" />
    public sealed class ChargePointSpelsbergWallboxSmartPro : ChargePointBenderBase
    {
        /// <summary>
        /// Passes all arguments unchanged to the base constructor, so every default for an omitted
        /// scheduler, timer or manager comes from ChargePointBenderBase.
        /// </summary>
        public ChargePointSpelsbergWallboxSmartPro(ChargePointParameters p,
                                                   IScheduler scheduler = null, ITimer connectingTimer = null,
                                                   IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null) :
            base(p, scheduler, connectingTimer, setpointZeroCurrentManager)
        { }
    }
}
