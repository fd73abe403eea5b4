/*
 * Turns KNX communication objects for a charge point into actions that drive it. A caller sets the
 * unit for incoming KNX current values, asks for the action of one object, then invokes it with
 * the received value. Each action waits on its charge point call before returning.
 */
using System;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using log4net;
using UnitValues;

namespace EChargeIIApp
{
    public class ChargePointValueProcessor : IChargePointValueProcessor
    {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Read each time a setpoint action runs, not when it is built, so a later reconfiguration
        /// also affects actions already handed out.
        /// </summary>
        private CurrentUnit _knxCurrentUnit;
        public void ConfigureKnxCurrentUnit(CurrentUnit unit)
        {
            // The unit text is built before the field is set, so an unknown unit throws and the
            // previous unit stays in place.
            Logger.Info("KNX current values will be interpreted as " + GetUnitString(unit));
            _knxCurrentUnit = unit;
        }
        string GetUnitString(CurrentUnit unit)
        {
            switch (unit)
            {
                case CurrentUnit.Ampere:
                    return "'A'";
                case CurrentUnit.MilliAmpere:
                    return "'mA'";
                default:
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            }
        }

        /// <summary>
        /// Throws for a null charge point even when the object has no mapping; an unmapped object
        /// returns null, which callers must check.
        /// </summary>
        public ChargePointOperation ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co)
        {
            if (cp == null)
            {
                Logger.Debug("Charge point instance is null.");
                throw new ArgumentNullException();
            }
            
            switch (co)
            {
                case CoChargePoint.CoControlStartStopLoading:
                    Logger.Debug($"Function found for co {co} is SwitchOperationState");
                    return (value) =>
                    {
                        OperatingState operatingState = (bool)value == true ? OperatingState.Started : OperatingState.Stopped;
                        cp.SwitchOperationState(operatingState).Wait();
                    };
                case CoChargePoint.CoControlChargingInterruption:
                    Logger.Debug($"Function found for co {co} is SwitchInterruptionState");
                    return (value) =>
                    {
                        // Unlike start and stop, true here means Continued and false means
                        // Interrupted.
                        InterruptionState interruptionState = (bool) value == true ? InterruptionState.Continued : InterruptionState.Interrupted;
                        cp.SwitchInterruptionState(interruptionState).Wait();
                    };
                case CoChargePoint.CoControlUnlockPlug:
                    Logger.Debug($"Function found for co {co} is UnlockCarConnection");
                    return (value) =>
                    {
                        cp.UnlockCarConnection().Wait();
                    };
                case CoChargePoint.CoControlChargeCurrentSetpoint:
                    Logger.Debug($"Function found for co {co} is SetChargingCurrentSetpoint");
                    return (value) =>
                    {
                        // Any failure inside, including from the charge point call, is rethrown as
                        // InvalidCastException with the original as its inner exception.
                        try
                        {
                            // Rounds half away from zero, so 15.5 becomes 16 and 2.5 becomes 3.
                            CurrentValue current = new CurrentValue(Math.Round(Convert.ToDouble(value), 0, MidpointRounding.AwayFromZero), _knxCurrentUnit);
                            // With a 6 A minimum, 3 A is raised to 6 A but 0 stays 0, which still
                            // allows a zero setpoint; anything above the maximum becomes the
                            // maximum.
                            if (current < cp.LoadCurrentLimits.Min && !current.IsZero)
                            {
                                current = cp.LoadCurrentLimits.Min;
                            }else if (current > cp.LoadCurrentLimits.Max)
                            {
                                current = cp.LoadCurrentLimits.Max;
                            }
                            cp.SetChargingCurrentSetpoint(current).Wait();
                        }catch(Exception e) { throw new InvalidCastException("Conversion failed", e); }
                    };
                default:
                    Logger.Debug($"No function found for co {co}");
                    return null;
            }
        }
    }
}
