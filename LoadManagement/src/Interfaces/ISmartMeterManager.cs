/*
 * Partial interface that adds configuration to ISmartMeterManagerLogic: it either builds a logic
 * from mode, phases, timeout, fuse and reserve, or injects a ready-made logic.
 */
using System;
using LoadManagement.Events;
using LoadManagement.Enums;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public partial interface ISmartMeterManager : ISmartMeterManagerLogic
    {
        void Configure(LoadManagementMode mode, SmartMeterPhases numUsedPhases, TimeSpan timeout, CurrentValue protectionPathFuse, CurrentValue loadReserve);

        void Configure(ISmartMeterManagerLogic logic);
    }
}
