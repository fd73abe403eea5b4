/*
 * Routes per-slot charge point readings and component events between the smart meter manager,
 * current sum calculator, overcurrent protection, peak consumption manager, current distributor
 * and the per-slot control loops, allowed determinators and error delayors. It also re-raises
 * selected results as its own events. Each incoming reading is compared with the last value stored
 * for its slot and dropped when unchanged, so components downstream see only changes. Events whose
 * sender is a slot carry it boxed as a uint, and the per-slot events this class raises keep that
 * convention.
 */
using System;
using System.Collections.Generic;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
    public class LoadManager : ILoadManager
    {
        private readonly ISmartMeterManager _smartMeterManager;
        private readonly ICurrentSumCalculator _currentSumCalculator;
        private readonly IOvercurrentProtectionManager _overcurrentProtectionManager;
        private readonly IPeakConsumptionManager _peakConsumptionManager;
        private readonly IChargingCurrentDistributor _chargingCurrentDistributor;
        /// <summary>
        /// The keys of this dictionary are the valid slots; every per-slot state dictionary below
        /// is seeded from them in the constructor.
        /// </summary>
        private readonly Dictionary<uint, IChargePointControlLoop> _chargePointControlLoops;
        private readonly Dictionary<uint, IChargePointAllowedDeterminator> _chargePointAllowedDeterminators;
        private readonly Dictionary<uint, IChargePointErrorDelayor> _chargePointErrorDelayors;

        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
        public event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public event EventHandler<ChargingInterruptionStateEventArgs> ChargingInterruptionStateChanged;
        public event EventHandler<OvercurrentEventArgs> OvercurrentStateChanged;

        /// <summary>
        /// Last setpoint and interruption state forwarded to each charge point, compared against
        /// the control loop output so the public events fire only on a real change.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _currentSetpoints = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, InterruptionState?> _interruptions = new Dictionary<uint, InterruptionState?>();
        
        /// <summary>
        /// Last input per slot for each reading method; a reading equal to the stored one returns
        /// early and is not forwarded.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _lastChargingSetpointReading = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, CurrentValue> _lastChargingCurrentReading = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, InterruptionState?> _lastInterruptionReading = new Dictionary<uint, InterruptionState?>();
        private readonly Dictionary<uint, ChargePointStatus?> _lastChargePointStateReading = new Dictionary<uint, ChargePointStatus?>();
        private readonly Dictionary<uint, ComponentSpecificErrorState?> _lastErrorStateReading = new Dictionary<uint, ComponentSpecificErrorState?>();
        private readonly Dictionary<uint, ChargingCompletedState?> _lastChargingCompletedState = new Dictionary<uint, ChargingCompletedState?>();

        public LoadManager(ISmartMeterManager smartMeterManager, ICurrentSumCalculator currentSumCalculator, 
            IOvercurrentProtectionManager overcurrentProtectionManager, IPeakConsumptionManager peakConsumptionManager, 
            IChargingCurrentDistributor chargingCurrentDistributor, 
            Dictionary<uint, IChargePointControlLoop> controlLoops, Dictionary<uint, IChargePointAllowedDeterminator> chargePointAllowedDeterminators, 
            Dictionary<uint, IChargePointErrorDelayor> chargePointErrorDelayors)
        {
            _smartMeterManager = smartMeterManager;
            _currentSumCalculator = currentSumCalculator;
            _overcurrentProtectionManager = overcurrentProtectionManager;
            _peakConsumptionManager = peakConsumptionManager;
            _chargingCurrentDistributor = chargingCurrentDistributor;
            _chargePointControlLoops = controlLoops;
            _chargePointAllowedDeterminators = chargePointAllowedDeterminators;
            _chargePointErrorDelayors = chargePointErrorDelayors;

            foreach (var cpcl in _chargePointControlLoops)
            {
                _currentSetpoints.Add(cpcl.Key, null);
                _interruptions.Add(cpcl.Key, null);
                // Seeded with null, so the first reading (even NaN) always passes the duplicate check.
                _lastChargingSetpointReading.Add(cpcl.Key, null);
                _lastChargingCurrentReading.Add(cpcl.Key, null);
                _lastInterruptionReading.Add(cpcl.Key, null);
                _lastChargePointStateReading.Add(cpcl.Key, null);
                _lastErrorStateReading.Add(cpcl.Key, null);
                _lastChargingCompletedState.Add(cpcl.Key, null);
            }

            // Available base current feeds overcurrent protection and the distributor. The
            // distributor's per-slot current goes to that slot's control loop, and the control
            // loop's output becomes the public setpoint and interruption events.
            _smartMeterManager.AvailableBaseCurrentChanged += ForwardAvailableCurrent;
            _smartMeterManager.SmartMeterLifeStateChanged += ForwardSmartMeterLifeState;
            _currentSumCalculator.ChargingCurrentSumChanged += ForwardCurrentSum;
            _currentSumCalculator.InvalidCurrentChanged += ForwardInvalidCurrent;
            _overcurrentProtectionManager.OvercurrentChanged += ForwardOvercurrentToChargePointControlLoops;
            _peakConsumptionManager.PeakConsumerActivityChanged +=
                ForwardPeakConsumerActivityToChargePointControlLoops;
            _chargingCurrentDistributor.ChargingCurrentChanged += ForwardChargingCurrentSetpointToChargePointControlLoops;

            foreach (var chargePointErrorDelayor in _chargePointErrorDelayors)
            {
                // Subscribed for every key of the delayor dictionary, which is not checked against
                // the control loop keys.
                _chargePointErrorDelayors[chargePointErrorDelayor.Key].DelayedErrorStateChanged += ForwardDelayedError;
            }

            foreach (var chargePointControlLoop in _chargePointControlLoops)
            {
                chargePointControlLoop.Value.InterruptionStateChanged += ForwardInterruptionToChargePoint;
                chargePointControlLoop.Value.ChargingCurrentChanged += ForwardChargingCurrentSetpointToChargePoint;
                // The indexer throws KeyNotFoundException here if a control loop slot has no
                // allowed determinator, so construction fails for that configuration.
                _chargePointAllowedDeterminators[chargePointControlLoop.Key].ChargePointAllowedStateChanged += ForwardAllowance;
            }
        }

        /// <summary>
        /// Detaches the constructor's handlers and disposes the smart meter manager, overcurrent
        /// protection, peak consumption manager, distributor, and each slot's control loop and
        /// error delayor.
        /// </summary>
        public void Dispose()
        {
            _smartMeterManager.AvailableBaseCurrentChanged -= ForwardAvailableCurrent;
            _smartMeterManager.SmartMeterLifeStateChanged -= ForwardSmartMeterLifeState;
            _smartMeterManager.Dispose();
            _currentSumCalculator.ChargingCurrentSumChanged -= ForwardCurrentSum;
            _currentSumCalculator.InvalidCurrentChanged -= ForwardInvalidCurrent;
            _overcurrentProtectionManager.OvercurrentChanged -= ForwardOvercurrentToChargePointControlLoops;
            _overcurrentProtectionManager.Dispose();
            _peakConsumptionManager.PeakConsumerActivityChanged -=
                ForwardPeakConsumerActivityToChargePointControlLoops;
            _peakConsumptionManager.Dispose();
            _chargingCurrentDistributor.ChargingCurrentChanged -= ForwardChargingCurrentSetpointToChargePointControlLoops;
            _chargingCurrentDistributor.Dispose();

            foreach (var cpcl in _chargePointControlLoops)
            {
                cpcl.Value.Stop();
                cpcl.Value.InterruptionStateChanged -= ForwardInterruptionToChargePoint;
                cpcl.Value.ChargingCurrentChanged -= ForwardChargingCurrentSetpointToChargePoint;
                cpcl.Value.Dispose();
                _chargePointErrorDelayors[cpcl.Key].DelayedErrorStateChanged -= ForwardDelayedError;
                _chargePointErrorDelayors[cpcl.Key].Dispose();
                _chargePointAllowedDeterminators[cpcl.Key].ChargePointAllowedStateChanged -= ForwardAllowance;
            }
        }

        /// <summary>
        /// Only InterruptionState.Interrupted counts as a grid interruption; every other state
        /// reaches each allowed determinator as false.
        /// </summary>
        public void GridInterruptionChanged(InterruptionState state)
        {
            var interruption = state == InterruptionState.Interrupted;
            
            foreach (var cpad in _chargePointAllowedDeterminators)
            {
                cpad.Value.EvuInterruptionStateChanged(interruption);
            }
        }

        /// <summary>
        /// The reading goes to the smart meter manager first. The peak consumption manager is then
        /// only told that a reading arrived, which ends an active peak consumer phase once its lock
        /// has been released.
        /// </summary>
        public void SmartMeterCurrentValueChanged(SmartMeterReading value)
        {
            _smartMeterManager.CurrentValueChanged(value);
            _peakConsumptionManager.SignalSmartMeterReading();
        }

        /// <summary>
        /// The smart meter manager is started first, then each control loop.
        /// </summary>
        public void Start()
        {
            _smartMeterManager.Start();

            foreach (var cpcl in _chargePointControlLoops)
            {
                cpcl.Value.Start();
            }
        }

        /// <summary>
        /// Returns false when no control loop exists for the slot, detected through the
        /// KeyNotFoundException from the dictionary lookup.
        /// </summary>
        public bool InterruptionChanged(uint slot, InterruptionState interruptionState)
        {
            try
            {
                _chargePointControlLoops[slot].KnxInterrupt(interruptionState);
            }
            catch (KeyNotFoundException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The slot must be one of the keys seeded in the constructor, because the duplicate check
        /// indexes the dictionary before the try block. The same holds for every reading method
        /// below.
        /// </summary>
        public void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value)
        {
            if (_lastChargingSetpointReading[slot] != null && _lastChargingSetpointReading[slot].Equals(value))
            { 
                return;
            }
            // Stored before forwarding, so a reading that makes overcurrent protection throw is
            // still remembered, and an identical later reading is ignored.
            _lastChargingSetpointReading[slot] = value;

            try
            {
                _overcurrentProtectionManager.ChargingCurrentSetpointReadingChanged(slot, value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                // The exception is logged and swallowed, so the caller sees no error.
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        public void ChargingCurrentReadingChanged(uint slot, CurrentValue value)
        {
            // A null reading skips rounding and goes through the duplicate check as it is.
            if (value != null)
            {
                // Rounding comes before the duplicate check and before storing. Two readings that
                // Round100mADown maps to the same value therefore count as one, and the current
                // sum calculator receives the rounded value.
                value = value.Round100mADown();
            }

            if (_lastChargingCurrentReading[slot] != null && _lastChargingCurrentReading[slot].Equals(value))
            { 
                return;
            }
            _lastChargingCurrentReading[slot] = value;
            
            try
            {
                _currentSumCalculator.ChargingCurrentChanged(slot, value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        public void ErrorStateChanged(uint slot, ComponentSpecificErrorState value)
        {
            if (_lastErrorStateReading[slot] != null && _lastErrorStateReading[slot].Equals(value))
            {
                return;
            }

            _lastErrorStateReading[slot] = value;

            try
            {
                // The control loop gets the error at once. The error delayor gets the same value
                // and reports back later through ForwardDelayedError.
                _chargePointControlLoops[slot].ErrorStateChanged(value);
                _chargePointErrorDelayors[slot].ChargePointErrorChanged(value);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        public void InterruptionReadingChanged(uint slot, InterruptionState state)
        {
            if (_lastInterruptionReading[slot] != null && _lastInterruptionReading[slot].Equals(state))
            {
                return;
            }
            _lastInterruptionReading[slot] = state;

            try
            {
                _chargePointAllowedDeterminators[slot].InterruptionStateChanged(state);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        public void ChargePointStateReadingChanged(uint slot, ChargePointStatus chargePointState)
        {
            if (_lastChargePointStateReading[slot] != null && _lastChargePointStateReading[slot].Equals(chargePointState))
            {
                return;
            }
            _lastChargePointStateReading[slot] = chargePointState;

            try
            {
                _chargePointAllowedDeterminators[slot].ChargePointStateChanged(chargePointState);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        public void ChargingCompletedStateChanged(uint slot, ChargingCompletedState chargingCompletedState)
        {
            if (_lastChargingCompletedState[slot] != null && _lastChargingCompletedState[slot].Equals(chargingCompletedState))
            {
                return;
            }
            _lastChargingCompletedState[slot] = chargingCompletedState;

            try
            {
                // The allowed determinator is called first; a KeyNotFoundException from it skips
                // the current sum calculator for this change.
                _chargePointAllowedDeterminators[slot].ChargingCompletedStateChanged(chargingCompletedState);
                _currentSumCalculator.ChargingCompletedChanged(slot, chargingCompletedState);
            }
            catch (KeyNotFoundException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Each signal restarts the peak consumer lock timer in PeakConsumptionManager.
        /// </summary>
        public void SignalPeakConsumerActivity()
        {
            _peakConsumptionManager.SignalPeakConsumerActivity();
        }

        private void ForwardAvailableCurrent(object unused, AvailableBaseCurrentEventArgs args)
        {
            Logger.Debug($"Forward available base current: {args.Value}");
            // The same value goes to overcurrent protection first, then to the distributor.
            _overcurrentProtectionManager.AvailableBaseCurrentChanged(args.Value);
            _chargingCurrentDistributor.AvailableBaseCurrentChanged(args.Value);
        }

        private void ForwardSmartMeterLifeState(object unused, SmartMeterLifeStateEventArgs args)
        {
            Logger.Debug($"Forward smart meter life state: {args.Value:G}");
            // The public event is raised first. Then every control loop receives IsDead() as its
            // smart meter error flag.
            OnSmartMeterLifeStateChanged(args);
            
            foreach (var cpcl in _chargePointControlLoops)
            {
                cpcl.Value.SmartMeterErrorStateChanged(args.IsDead());
            }
        }

        private void ForwardCurrentSum(object unused, ChargingCurrentSumEventArgs args)
        {
            Logger.Debug($"Forward current sum: {args.Value}");
            // Only the smart meter manager receives ContributingChargePoints; overcurrent
            // protection gets the sum alone.
            _smartMeterManager.UpdateChargePointsCurrentSum(args.Value, args.ContributingChargePoints);
            _overcurrentProtectionManager.UpdateChargePointsCurrentSum(args.Value);
        }

        private void ForwardInvalidCurrent(object sender, InvalidCurrentEventArgs args)
        {
            // The current sum calculator raises this with the slot as sender. The allowed
            // determinator is updated before the public event is raised with the same slot as
            // sender.
            var slot = (uint) sender;
            Logger.Debug($"Forward invalid current slot {slot}: {args.Value:G}");
            _chargePointAllowedDeterminators[slot].InvalidCurrentStateChanged(args.Value);
            OnInvalidCurrentChanged(slot, args);
        }

        private void ForwardOvercurrentToChargePointControlLoops(object unused, OvercurrentEventArgs args)
        {
            Logger.Debug($"Forward overcurrent: {args.Value:G}");
            // Every control loop receives the warning before the public event is raised with this
            // manager as sender.
            foreach (var cpcl in _chargePointControlLoops)
            {                
                cpcl.Value.OvercurrentWarning(args.Value);
            }
            OnOvercurrentStateChanged(args);
        }

        private void ForwardPeakConsumerActivityToChargePointControlLoops(object unused, PeakConsumerActivityEventArgs args)
        {
            Logger.Debug($"Forward peak consumer activity: {args.Value:G}");
            // PeakConsumptionManager raises this only when the activity differs from the last one
            // it forwarded.
            foreach (var cpcl in _chargePointControlLoops)
            {
                cpcl.Value.PeakConsumerActiveChanged(args.IsActive());
            }
        }

        private void ForwardChargingCurrentSetpointToChargePointControlLoops(object sender, CurrentEventArgs args)
        {
            var slot = (uint) sender;
            Logger.Debug($"Forward new setpoint to control loop slot {slot}: {args.Value}");
            
            try
            {
                // An ArgumentOutOfRangeException from the control loop is logged instead of
                // propagating.
                _chargePointControlLoops[slot].ChargePointChargingCurrentChanged(args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        private void ForwardChargingCurrentSetpointToChargePoint(object sender, CurrentEventArgs args)
        {
            var slot = (uint) sender;
            // The setpoint is compared with the one last forwarded to this slot; a repeated value
            // is only logged and raises no event.
            if (args.Value.Equals(_currentSetpoints[slot]))
            {
                Logger.Debug($"Setpoint unchanged for charge point slot {slot}: {args.Value}");
                return;
            }

            _currentSetpoints[slot] = args.Value;
            Logger.Debug($"Forward new setpoint to charge point slot {slot}: {args.Value}");
            OnChargingCurrentSetpointChanged(slot, args);
        }

        private void ForwardInterruptionToChargePoint(object sender, ChargingInterruptionStateEventArgs args)
        {
            var slot = (uint) sender;
            // Same change filter as for setpoints, applied per slot to the interruption state.
            if (args.Value.Equals(_interruptions[slot]))
            {
                Logger.Debug($"Interruption unchanged for charge point slot {slot}: {args.Value:G}");
                return;
            }

            _interruptions[slot] = args.Value;
            Logger.Debug($"Forward new interruption to charge point slot {slot}: {args.Value:G}");
            OnChargingInterruptionStateChanged(slot, args);
        }

        private void ForwardAllowance(object sender, ChargePointAllowedEventArgs args)
        {
            var slot = (uint) sender;
            Logger.Debug($"Forward allowance slot {slot}: {args.Value:G}");
            // This call is outside the try block. An ArgumentOutOfRangeException from overcurrent
            // protection is logged and skips the distributor for this change.
            _chargePointControlLoops[slot].ChargePointAllowanceChanged(args.Value);
            try
            {
                _overcurrentProtectionManager.ChargePointAllowanceChanged(slot, args.Value);
                _chargingCurrentDistributor.ChargePointAllowanceChanged(slot, args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        /// <summary>
        /// Raised by the error delayor after ErrorStateChanged passed it a value. The allowed
        /// determinator is updated before the current sum calculator.
        /// </summary>
        private void ForwardDelayedError(object sender, DelayedErrorStateEventArgs args)
        {
            var slot = (uint) sender;
            Logger.Debug($"Forward delayed charge point error slot {slot}: {args.Value:G}");
            _chargePointAllowedDeterminators[slot].ChargePointErrorStateChanged(args.Value);
            try
            {
                _currentSumCalculator.ChargePointErrorStateChanged(slot, args.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.Fatal($"Failed for slot {slot}: {e.Message}");
            }
        }

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs args)
        {
            // This event and OvercurrentStateChanged use this manager as sender. The three
            // per-slot events below pass the slot number as sender, so their subscribers must cast
            // sender to uint.
            SmartMeterLifeStateChanged?.Invoke(this, args);
        }

        protected virtual void OnInvalidCurrentChanged(uint slot, InvalidCurrentEventArgs args)
        {
            InvalidCurrentChanged?.Invoke(slot, args);
        }
        
        protected virtual void OnChargingCurrentSetpointChanged(uint slot, CurrentEventArgs args)
        {
            ChargingCurrentSetpointChanged?.Invoke(slot, args);
        }

        protected virtual void OnChargingInterruptionStateChanged(uint slot, ChargingInterruptionStateEventArgs args)
        {
            ChargingInterruptionStateChanged?.Invoke(slot, args);
        }

        protected virtual void OnOvercurrentStateChanged(OvercurrentEventArgs args)
        {
            OvercurrentStateChanged?.Invoke(this, args);
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(LoadManager).FullName);
    }
}
