using Schedulers;
using Timers;

namespace HardwareComponents.ChargePoints.Implementations;

/// <summary>
/// Adds nothing to ChargePointKebaBase; it only takes no zero-current manager or phase switcher.
/// </summary>
public sealed class ChargePointKeba : ChargePointKebaBase
{
    /// <summary>
    /// Construct charge point element with given number of phases.
    /// </summary>
    public ChargePointKeba(ChargePointParameters p, IScheduler scheduler = default, ITimer connectingTimer = default)
        : base(p, scheduler: scheduler, connectingTimer: connectingTimer)
    {
    }
}
