using System;
using LoadManagement.Enums;
using LoadManagement.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// Configure is split off so Castle.DynamicProxy can mock ISmartMeterManagerLogic on its own.
    /// </summary>
    public partial interface ISmartMeterManager : ISmartMeterManagerLogic
    {
    }

    /// <summary>
    /// Base interface for a smart meter manager.
    /// Needed to create a mock by Castle.DynamicProxy.
    /// Castle.DynamicProxy doesnt work with A | B.
    /// Maybe a future version will support it.
    /// This workaround is used by now.
    /// </summary>
    public interface ISmartMeterManagerLogic : IDisposable
    {
        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        void Start();
        void CurrentValueChanged(SmartMeterReading value);
        /// <summary>
        /// Pass the chargers counted in the sum together with it, so both describe the same set of
        /// charge points.
        /// </summary>
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);
    }
}
