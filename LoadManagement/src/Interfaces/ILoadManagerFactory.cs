using System;
using UnitValues;
using LoadManagement.Enums;
using HardwareComponents;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// Builds the <see cref="ILoadManager"/> component with all the needed parameters
    /// using a fluent interface.
    /// </summary>
    public interface ILoadManagerFactory
    {
        /// <summary>
        /// Sets the mode in which the load management operates.
        /// </summary>
        /// <param name="mode">The load management mode.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithMode(LoadManagementMode mode);

        /// <summary>
        /// Sets the number of phases used by the smart meter.
        /// </summary>
        /// <param name="numUsedPhases">The number of smart meter phases.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithNumPhases(SmartMeterPhases numUsedPhases);

        /// <summary>
        /// Sets the fuse value of the protected path.
        /// </summary>
        /// <param name="protectionPathFuse">The fuse of the protected path.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithFuse(CurrentValue protectionPathFuse);

        /// <summary>
        /// Sets the load reserve.
        /// </summary>
        /// <param name="loadReserve">The load reserve value.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithLoadReserve(CurrentValue loadReserve);

        /// <summary>
        /// Sets the time the load management allows for the smart meter to miss updates.
        /// </summary>
        /// <param name="timeout">The timeout to wait for updates.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithMonitoringTimeout(TimeSpan timeout);

        /// <summary>
        /// Sets the charging current limits for a dedicated charge point.
        /// </summary>
        /// <param name="slot">The slot of the charge point.</param>
        /// <param name="limits">The charging current limits.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithChargingCurrentLimits(uint slot, CurrentLimits limits);

        /// <summary>
        /// Prioritize the given charge point.
        /// </summary>
        /// <param name="slot">The slot.</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithPrioritizedChargePoint(uint slot);

        /// <summary>
        /// Sets a dedicated time scaling ratio.
        /// </summary>
        /// <param name="ratio">The ratio</param>
        /// <returns>The load management factory itself for fluent configuration.</returns>
        ILoadManagerFactory WithTimeScalingRatio(double ratio);

        /// <summary>
        /// Builds the load manager.
        /// </summary>
        /// <exception cref="ArgumentException">No charge points set</exception>
        /// <exception cref="ArgumentOutOfRangeException"><see cref="WithChargingCurrentLimits"/>: <c>slot</c> is invalid</exception>
        /// <returns>The build load manager</returns>
        ILoadManager Build();
    }
}
