/*
 * Collects dynamic load management settings through chained With methods and, in Build, creates
 * one instance of each generic component type, plus a control loop, an allowance determinator and
 * an error delayor for each configured slot, and hands them to DynamicLoadManagement. Build
 * records configuration problems in a flag instead of stopping at the first one, so all of them
 * are logged before a single InvalidOperationException is thrown. The time scaling ratio shortens
 * every delay. It divides the monitoring timeout and the 20 second peak consumption delay, and it
 * is passed to each control loop and error delayor.
 */
using System;
using System.Collections.Generic;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class DynamicLoadManagementFactory<TSmartMeterManager, TCurrentSumCalculator,
        TOvercurrentProtectionManager, TPeakConsumptionManager, TChargingCurrentDistributor,
        TChargePointControlLoop, TChargePointAllowedDeterminator, TChargePointErrorDelayor> :
            IDynamicLoadManagementFactory
        where TSmartMeterManager : ISmartMeterManager, new()
        where TCurrentSumCalculator : ICurrentSumCalculator, new()
        where TOvercurrentProtectionManager : IOvercurrentProtectionManager, new()
        where TPeakConsumptionManager : IPeakConsumptionManager, new()
        where TChargingCurrentDistributor : IChargingCurrentDistributor, new()
        where TChargePointControlLoop : IChargePointControlLoop, new()
        where TChargePointAllowedDeterminator : IChargePointAllowedDeterminator, new()
        where TChargePointErrorDelayor : IChargePointErrorDelayor, new()
    {
        /// <summary>
        /// Bounds every slot's Min and Max must respect in Build; they are compared through
        /// CurrentValue's operators.
        /// </summary>
        private static readonly CurrentValue AllowedMinChargingCurrent = new(6);

        private static readonly CurrentValue AllowedMaxChargingCurrent = new(32);

        private readonly ILog _logger;

        /// <summary>
        /// Keyed by slot number. Dictionary.Add throws ArgumentException on a duplicate, so adding
        /// limits for the same slot twice fails at once in WithChargingCurrentLimits, not in Build.
        /// </summary>
        private readonly Dictionary<uint, HardwareComponents.CurrentLimits> _chargingCurrentLimitsPerSlot =
            new();

        /// <summary>
        /// Phases, fuse and load reserve stay at their defaults (default enum value, null) unless
        /// set. They are passed unchanged to the smart meter manager, whose Configure decides
        /// whether they are acceptable.
        /// </summary>
        private SmartMeterPhases _numUsedPhases;
        private CurrentValue _protectionPathFuse;
        private CurrentValue _loadReserve;
        private TimeSpan _timeout = TimeSpan.Zero;

        /// <summary>
        /// Null selects ConfigureWithoutPrio for the distributor.
        /// </summary>
        private uint? _prioritizedChargePointSlot;
        /// <summary>
        /// 1 means real time; larger values divide the delays and make them shorter.
        /// </summary>
        private double _timeScalingRatio = 1;

        public DynamicLoadManagementFactory()
        {
            _logger = LogManager.GetLogger("DynamicLoadManagementFactory");
            _logger.Info(GetType().FullName);
        }

        public IDynamicLoadManagementFactory WithNumPhases(SmartMeterPhases numUsedPhases)
        {
            _logger.Info($"DLM phases: {numUsedPhases:D}");
            _numUsedPhases = numUsedPhases;
            return this;
        }

        public IDynamicLoadManagementFactory WithFuse(CurrentValue protectionPathFuse)
        {
            _logger.Info($"DLM fuse: {protectionPathFuse}");
            _protectionPathFuse = protectionPathFuse;
            return this;
        }

        public IDynamicLoadManagementFactory WithLoadReserve(CurrentValue loadReserve)
        {
            _logger.Info($"DLM load reserve: {loadReserve}");
            _loadReserve = loadReserve;
            return this;
        }

        public IDynamicLoadManagementFactory WithMonitoringTimeout(TimeSpan timeout)
        {
            _logger.Info($"DLM monitoring timeout: {timeout}");
            _timeout = timeout;
            return this;
        }

        public IDynamicLoadManagementFactory WithChargingCurrentLimits(uint slot,
            HardwareComponents.CurrentLimits limits)
        {
            _logger.Info($"Current limits slot {slot}: {limits}");
            _chargingCurrentLimitsPerSlot.Add(slot, limits);
            return this;
        }

        public IDynamicLoadManagementFactory WithPrioritizedChargePoint(uint slot)
        {
            _logger.Info($"Prioritized charge point slot: {slot}");
            _prioritizedChargePointSlot = slot;
            return this;
        }

        public IDynamicLoadManagementFactory WithTimeScalingRatio(double ratio)
        {
            _logger.Info($"Time scaling ration set to 1:{ratio}");
            _timeScalingRatio = ratio;
            return this;
        }

        public IDynamicLoadManagement Build()
        {
            var configurationValid = true;

            var smartMeterManager = new TSmartMeterManager();

            // Exceptions from Configure are caught and recorded so Build can go on and report the
            // remaining problems.
            try
            {
                // A ratio of exactly 1 keeps the timeout as set. Otherwise it is divided: a 30
                // second timeout with a ratio of 10 becomes 3 seconds.
                var scaledTimeout = _timeScalingRatio.Equals(1)
                    ? _timeout
                    : TimeSpan.FromMilliseconds(_timeout.TotalMilliseconds / _timeScalingRatio);

                smartMeterManager.Configure
                (
                    _numUsedPhases,
                    scaledTimeout,
                    _protectionPathFuse,
                    _loadReserve
                );
            }
            catch (Exception e)
            {
                _logger.Error($"Invalid configuration: {e.Message}");
                configurationValid = false;
            }

            var overcurrentProtectionManager = new TOvercurrentProtectionManager();
            // This Configure receives the same per-slot limits, so an empty map fails here as well
            // as in the slot check below, and both errors are logged.
            try
            {
                overcurrentProtectionManager.Configure
                    (
                        _chargingCurrentLimitsPerSlot
                    );
            }
            catch (Exception e)
            {
                _logger.Error($"Invalid configuration: {e.Message}");
                configurationValid = false;
            }

            var peakConsumptionManager = new TPeakConsumptionManager();

            // Not wrapped in try, so an exception here leaves Build directly without the collected
            // error report. A ratio of 4 gives a 5 second delay.
            peakConsumptionManager.Configure(TimeSpan.FromSeconds(20 / _timeScalingRatio));

            var chargingCurrentDistributor = new TChargingCurrentDistributor();

            // Distributor configuration is not wrapped in try either.
            if (_prioritizedChargePointSlot != null)
            {
                chargingCurrentDistributor.ConfigureWithPrio(_chargingCurrentLimitsPerSlot,
                    _prioritizedChargePointSlot.Value);
            }
            else
            {
                chargingCurrentDistributor.ConfigureWithoutPrio(_chargingCurrentLimitsPerSlot);
            }

            var controlLoopPerSlot = new Dictionary<uint, IChargePointControlLoop>();

            var chargePointAllowedDeterminatorPerSlot =
                new Dictionary<uint, IChargePointAllowedDeterminator>();

            var chargePointErrorDelayorPerSlot = new Dictionary<uint, IChargePointErrorDelayor>();

            // With no slots the loop is skipped and the build is marked invalid.
            if (_chargingCurrentLimitsPerSlot.Count == 0)
            {
                _logger.Error("Invalid configuration: No charge point charging current limits");
                configurationValid = false;
            }
            else
            {
                foreach (var slotLimits in _chargingCurrentLimitsPerSlot)
                {
                    var slot = slotLimits.Key;
                    var currentLimits = slotLimits.Value;

                    try
                    {
                        var chargePointControlLoop = new TChargePointControlLoop();

                        // A limit outside the allowed range marks the build invalid and skips only
                        // this slot through continue, so the remaining slots are still checked and
                        // logged.
                        if (currentLimits.Min <
                            AllowedMinChargingCurrent)
                        {
                            _logger.Error(
                                $"Invalid configuration: Slot {slot} - Min charging limit not allowed: {currentLimits.Min}");
                            configurationValid = false;
                            continue;
                        }

                        if (currentLimits.Max >
                            AllowedMaxChargingCurrent)
                        {
                            _logger.Error(
                                $"Invalid configuration: Slot {slot} - Max charging limit not allowed: {currentLimits.Max}");
                            configurationValid = false;
                            continue;
                        }

                        chargePointControlLoop.Configure
                        (
                            slot,
                            currentLimits.Min,
                            currentLimits.Max,
                            _timeScalingRatio
                        );

                        // The three per-slot dictionaries are filled in turn. If a later step
                        // throws, this slot is only partly registered, but the invalid flag then
                        // makes Build throw, so those dictionaries never leave the method.
                        controlLoopPerSlot.Add(slot, chargePointControlLoop);

                        var chargePointAllowedDeterminator = new TChargePointAllowedDeterminator();

                        chargePointAllowedDeterminator.Configure(slot);

                        chargePointAllowedDeterminatorPerSlot.Add
                            (slot, chargePointAllowedDeterminator);

                        var chargePointErrorDelayor = new TChargePointErrorDelayor();

                        chargePointErrorDelayor.Configure
                            (slot, _timeScalingRatio);

                        chargePointErrorDelayorPerSlot.Add(slot, chargePointErrorDelayor);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Invalid configuration (Control loop slot {slot}): " +
                                      e.Message);
                        configurationValid = false;
                    }
                }
            }

            // Reached only after every component and slot has been tried, so one exception stands
            // for all logged problems.
            if (!configurationValid)
            {
                throw new InvalidOperationException("Configuration invalid");
            }

            // Created without any Configure call, unlike the other components.
            var currentSumCalculator = new TCurrentSumCalculator();

            return new DynamicLoadManagement
                (
                    smartMeterManager,
                    currentSumCalculator,
                    overcurrentProtectionManager,
                    peakConsumptionManager,
                    chargingCurrentDistributor,
                    controlLoopPerSlot,
                    chargePointAllowedDeterminatorPerSlot,
                    chargePointErrorDelayorPerSlot
                );
        }
    }
}
