/*
 * Picks the current for one charge point: the requested setpoint, or the configured minimum
 * whenever any blocking condition holds.
 */
using System;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
	public class CurrentSetpointSelector : ICurrentSetpointSelector
	{
		private readonly ILog _logger;

		// configuration
		private readonly CurrentValue _minChargingCurrent;

		#region Construction

		public CurrentSetpointSelector(CurrentValue minChargingCurrent, uint slot)
		{
			_minChargingCurrent = minChargingCurrent ?? throw new ArgumentNullException();
			_logger = LogManager.GetLogger(string.Format("{0}[{1}]: ", GetType().FullName, slot));
		}

		#endregion

		#region Interface methods

		public CurrentValue Select(CurrentValue chargingCurrentSetpoint, bool peakConsumerActive,
			bool smartMeterError, bool chargePointAllowed, bool overcurrentWarningActive)
		{
			if (chargingCurrentSetpoint == null)
			{
				_logger.Error("Required Parameter is null - cannot perform selection");
				throw new ArgumentNullException();
			}

			// Any single condition falls back to the minimum; with a 6 A minimum, a 16 A setpoint
			// and an active peak consumer give 6 A.
			if (!chargePointAllowed || peakConsumerActive || smartMeterError || overcurrentWarningActive)
			{
				return _minChargingCurrent;
			}

			return chargingCurrentSetpoint;
		}

		#endregion
	}
}
