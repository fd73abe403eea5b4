/*
 * Defines a charge point type that adds no members or behaviour of its own, so all of its logic
 * comes from ChargePointMennekesAmtronBase.
 */
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using Schedulers;

namespace HardwareComponents.ChargePoints.Implementations;

/// <summary>
/// represents a MennekesAmtron 4You 300
/// </summary>
public class ChargePointMennekesAmtron4You300 : ChargePointMennekesAmtronBase
{
    /// <summary>
    /// Passes all four arguments to the base constructor unchanged, including null defaults for the
    /// scheduler, timer and detector.
    /// </summary>
    public ChargePointMennekesAmtron4You300(ChargePointParameters p, IScheduler scheduler = null, Timers.ITimer connectingTimer = null, IChargePointMennekesAmtronBasePhaseSwitchStateDetector phaseSwitchStateDetector = null) :
    base(p, scheduler, connectingTimer, phaseSwitchStateDetector)
    {
    }
}
