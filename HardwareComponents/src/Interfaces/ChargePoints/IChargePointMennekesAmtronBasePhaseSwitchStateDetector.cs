/*
 * Tracks phase switching from the requested phase count and parsed CP states, with SetTimeout and
 * Increment as its only timing inputs. Results leave only through NumberOfPhasesChanged.
 */
using System;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargePointMennekesAmtronBasePhaseSwitchStateDetector
    {
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        void SetTimeout(TimeSpan timeout);
        void Increment();
        void SwitchNumberOfPhases(Events.ChargePoints.SelectablePhasesState phases);
        void ParseCpState(CpState cpState);
    }
}
