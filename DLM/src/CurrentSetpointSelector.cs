/*
 * Picks the charging current for one slot: the minimum given at construction whenever the charge
 * point is not allowed, a peak consumer is active, the smart meter reports an error or an
 * overcurrent warning is active, and the requested setpoint otherwise. With a minimum of 6 and a
 * setpoint of 16, an active peak consumer yields 6.
 */
using System;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class CurrentSetpointSelector : ICurrentSetpointSelector
    {
        private readonly ILog _logger;

        private readonly CurrentValue _minChargingCurrent;
        public CurrentSetpointSelector(CurrentValue minChargingCurrent, uint slot)
        {
            _minChargingCurrent = minChargingCurrent ?? throw new ArgumentNullException();

            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");
        }

        public CurrentValue Select(CurrentValue chargingCurrentSetpoint, bool peakConsumerActive,
            bool smartMeterError, bool chargePointAllowed, bool overcurrentWarningActive)
        {
            // A null setpoint is rejected before the flags are checked, so it throws even when the
            // minimum would have been returned.
            if (chargingCurrentSetpoint == null)
            {
                _logger.Error("Required Parameter is null - cannot perform selection");
                throw new ArgumentNullException();
            }

            if (!chargePointAllowed ||
                peakConsumerActive ||
                smartMeterError ||
                overcurrentWarningActive)
            {
                return _minChargingCurrent;
            }

            return chargingCurrentSetpoint;
        }
    }
}
