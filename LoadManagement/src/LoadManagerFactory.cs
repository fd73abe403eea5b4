/*
 * Collects load management settings through chained With calls and assembles a LoadManager from
 * the generic component types in Build. Build creates and configures each component in turn. It
 * records configuration failures instead of stopping at the first one, so every problem is logged
 * in one pass. It then checks that the fuse minus the load reserve covers the sum of every slot's
 * minimum current. Build throws if any setting failed or that current is too low. For each valid
 * slot it creates a control loop, an allowance determinator and an error delayor, each keyed by
 * slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HardwareComponents;
using LoadManagement.Enums;
using LoadManagement.Exceptions;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
	public class LoadManagerFactory<TSmartMeterManager, TCurrentSumCalculator, TOvercurrentProtectionManager, 
		TPeakConsumptionManager, TChargingCurrentDistributor, TChargePointControlLoop, 
		TChargePointAllowedDeterminator, TChargePointErrorDelayor> : ILoadManagerFactory 
	
		where TSmartMeterManager : ISmartMeterManager, new()
		where TCurrentSumCalculator : ICurrentSumCalculator, new()
		where TOvercurrentProtectionManager : IOvercurrentProtectionManager, new()
		
		where TPeakConsumptionManager : IPeakConsumptionManager, new()

		where TChargingCurrentDistributor : IChargingCurrentDistributor, new()
		where TChargePointControlLoop : IChargePointControlLoop , new()
		where TChargePointAllowedDeterminator : IChargePointAllowedDeterminator, new()
		where TChargePointErrorDelayor : IChargePointErrorDelayor, new()
	{
		private static readonly CurrentValue AllowedMinChargingCurrent = new CurrentValue(6, CurrentUnit.Ampere);
		private static readonly CurrentValue AllowedMaxChargingCurrent = new CurrentValue(32, CurrentUnit.Ampere);

		private readonly ILog _logger;

		private LoadManagementMode? _mode;
		private SmartMeterPhases _numUsedPhases;
		private CurrentValue _protectionPathFuse;
		private CurrentValue _loadReserve;
		private TimeSpan _timeout = TimeSpan.Zero;

		private readonly Dictionary<uint, CurrentLimits> _chargingCurrentLimitsPerSlot = new Dictionary<uint, CurrentLimits>();
		private uint? _prioritizedChargePointSlot;

		private double _timeScalingRatio = 1.0d;

		#region Construction

		public LoadManagerFactory()
		{
			_logger = LogManager.GetLogger("LoadManagerFactory");
			_logger.Info(GetType().FullName);
		}

		#endregion

		#region Interface methods

		public ILoadManagerFactory WithMode(LoadManagementMode mode)
		{
			_logger.Info(string.Format("Load management mode: {0:G}", mode));
			_mode = mode;
			return this;
		}

		public ILoadManagerFactory WithNumPhases(SmartMeterPhases numUsedPhases)
		{
			_logger.Info(string.Format("Smart meter phases (DLM only): {0:D}", numUsedPhases));
			_numUsedPhases = numUsedPhases;
			return this;
		}

		public ILoadManagerFactory WithFuse(CurrentValue protectionPathFuse)
		{
			_logger.Info(string.Format("Fuse (DLM) / max charging current (SLM): {0}", protectionPathFuse));
			_protectionPathFuse = protectionPathFuse;
			return this;
		}

		public ILoadManagerFactory WithLoadReserve(CurrentValue loadReserve)
		{
			_logger.Info(string.Format("Load reserve: {0}", loadReserve));
			_loadReserve = loadReserve;
			return this;
		}

		public ILoadManagerFactory WithMonitoringTimeout(TimeSpan timeout)
		{
			_logger.Info(string.Format("Monitoring timeout (DLM only): {0}", timeout));
			_timeout = timeout;
			return this;
		}

		public ILoadManagerFactory WithChargingCurrentLimits(uint slot, CurrentLimits limits)
		{
			_logger.Info(string.Format("Current limits slot {0}: {1}", slot, limits));
			// Dictionary.Add throws ArgumentException when the same slot is given twice.
			_chargingCurrentLimitsPerSlot.Add(slot, limits);
			return this;
		}

		public ILoadManagerFactory WithPrioritizedChargePoint(uint slot)
		{
			_logger.Info(string.Format("Prioritized charge point slot: {0}", slot));
			_prioritizedChargePointSlot = slot;
			return this;
		}

		public ILoadManagerFactory WithTimeScalingRatio(double ratio)
		{
			_logger.Info(string.Format("Time scaling ration set to 1:{0}", ratio));
			_timeScalingRatio = ratio;
			return this;
		}

		public ILoadManager Build()
		{
			var allSettingsValid = true;

			// 1. create smart meter
			var smartMeter = new TSmartMeterManager();
			try
			{
				// The division is skipped for a ratio of exactly 1; a 60 second timeout with a
				// ratio of 10 becomes 6 seconds. _mode.Value throws if WithMode was never called,
				// and the catch below then marks the settings invalid.
				var scaledTimeTimeout = _timeScalingRatio.Equals(1.0) ? _timeout: TimeSpan.FromMilliseconds(_timeout.TotalMilliseconds / _timeScalingRatio);
				smartMeter.Configure(_mode.Value, _numUsedPhases, scaledTimeTimeout, _protectionPathFuse, _loadReserve);
			}
			catch (Exception ex)
			{
				_logger.Error("Invalid configuration: " + ex.Message);
				allSettingsValid = false;
			}

			// 2. create overcurrent protection
			var overcurrentProtection = new TOvercurrentProtectionManager();
			try
			{
				overcurrentProtection.Configure(_chargingCurrentLimitsPerSlot);
			}
			catch (Exception ex)
			{
				_logger.Error("Invalid configuration: " + ex.Message);
				allSettingsValid = false;
			}

			// 3. Check availability of required current
			var requiredBaseCurrent = _chargingCurrentLimitsPerSlot
				.Aggregate(CurrentValue.CurrentZero, (sum, currentLimitEntry) => sum + currentLimitEntry.Value.Min);
			_logger.Info(string.Format("Required minimal available current: {0}", requiredBaseCurrent));

			// With two slots at 6 A minimum, 12 A are needed; a 32 A fuse with a 16 A reserve
			// leaves 16 A, so the check passes. A failure here is only logged and is thrown after
			// validation, so other errors are still reported.
			var maxAvailableCurrent = _protectionPathFuse - _loadReserve;
			var requiredCurrentAvailable = maxAvailableCurrent >= requiredBaseCurrent;
			if (!requiredCurrentAvailable)
			{
				_logger.Error(string.Format("  too large, only {0} available", maxAvailableCurrent));
			}
			else
			{
				_logger.Info(string.Format("  check passed ({0} available)", maxAvailableCurrent));
			}

			// 4. create peak consumption manager
			var peakConsumptionManager = new TPeakConsumptionManager();
			// The peak consumption interval is 20 seconds divided by the ratio, which gives 5
			// seconds at a ratio of 4.
			peakConsumptionManager.Configure(TimeSpan.FromSeconds(20 / _timeScalingRatio));

			// 5. create charging current distributor
			var chargingCurrentDistributor = new TChargingCurrentDistributor();
			// With a prioritized slot the distributor is set up with that priority; otherwise
			// every slot is treated equally.
			if (_prioritizedChargePointSlot.HasValue)
			{ 
				chargingCurrentDistributor.ConfigureWithPrio(_chargingCurrentLimitsPerSlot, _prioritizedChargePointSlot.Value);
			}
			else
			{
				chargingCurrentDistributor.ConfigureWithoutPrio(_chargingCurrentLimitsPerSlot);
			}

			// 6. create control loops
			var controlLoops = new Dictionary<uint, IChargePointControlLoop>();
			var chargePointAllowedDeterminators = new Dictionary<uint, IChargePointAllowedDeterminator>();
			var chargePointErrorDelayors = new Dictionary<uint, IChargePointErrorDelayor>();
			if (_chargingCurrentLimitsPerSlot.Count == 0)
			{
				_logger.Error("Invalid configuration: No charge point charging current limits");
				allSettingsValid = false;
			}
			else
			{
				foreach (var chargingCurrentLimits in _chargingCurrentLimitsPerSlot)
				{
					try
					{
						var controlLoop = new TChargePointControlLoop();
						// A slot whose limits fall outside the allowed bounds is skipped, so it
						// gets no control loop, determinator or delayor, and Build fails later.
						if (chargingCurrentLimits.Value.Min < AllowedMinChargingCurrent)
						{
							_logger.Error(string.Format("Invalid configuration: Slot {0} - Min charging limit not allowed: {1}", chargingCurrentLimits.Key, chargingCurrentLimits.Value.Min));
							allSettingsValid = false;
							continue;
						}
						if (chargingCurrentLimits.Value.Max > AllowedMaxChargingCurrent)
						{
							_logger.Error(string.Format("Invalid configuration: Slot {0} - Max charging limit not allowed: {1}", chargingCurrentLimits.Key, chargingCurrentLimits.Value.Max));
							allSettingsValid = false;
							continue;
						}
						controlLoop.Configure(chargingCurrentLimits.Key, chargingCurrentLimits.Value.Min, chargingCurrentLimits.Value.Max, _timeScalingRatio);
						
						// If the control loop's Configure throws, the catch below logs it and the
						// slot is added to none of the dictionaries.
						controlLoops.Add(chargingCurrentLimits.Key, controlLoop);

						var chargePointAllowedDeterminator = new TChargePointAllowedDeterminator();
						chargePointAllowedDeterminator.Configure(chargingCurrentLimits.Key);
						chargePointAllowedDeterminators.Add(chargingCurrentLimits.Key, chargePointAllowedDeterminator);
						
						var chargePointErrorDelayor = new TChargePointErrorDelayor();
						chargePointErrorDelayor.Configure(chargingCurrentLimits.Key, _timeScalingRatio);
						chargePointErrorDelayors.Add(chargingCurrentLimits.Key, chargePointErrorDelayor);
					}
					catch (Exception ex)
					{
						_logger.Error(string.Format("Invalid configuration (Control loop slot {0}): ", chargingCurrentLimits.Key) + ex.Message);
						allSettingsValid = false;
					}
				}
			}

			// Invalid settings are reported before a current shortage, so
			// MaxCurrentTooLowException is thrown only when every other setting is valid.
			if (!allSettingsValid)
			{
				throw new InvalidOperationException("Configuration invalid");
			}

			if (!requiredCurrentAvailable)
			{
				throw new MaxCurrentTooLowException(
					string.Format("Available current too low ({0} required, {1} available)", 
					requiredBaseCurrent, maxAvailableCurrent));
			}

			// The sum calculator needs no configuration and is created only after validation
			// passes.
			var currentSumCalculator = new TCurrentSumCalculator();

			return new LoadManager(smartMeter, currentSumCalculator, overcurrentProtection,
				peakConsumptionManager, chargingCurrentDistributor, controlLoops, 
				chargePointAllowedDeterminators, chargePointErrorDelayors);
		}

		#endregion
	}
}
