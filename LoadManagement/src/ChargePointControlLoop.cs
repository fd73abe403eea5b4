/*
 * Relays one charge point slot's inputs to its interruption manager and charging current manager,
 * and re-raises their outputs with the slot number as sender. Configure wires up the managers and
 * attaches cache handlers right away, so the latest interruption state and current are kept even
 * before Start. Start attaches the forwarding handlers and replays the cached values. Stop
 * withdraws the allowance and detaches the forwarding handlers. Input methods called before
 * Configure are logged and ignored, but Start before Configure throws. Dispose stops the loop,
 * detaches the cache handlers and disposes both managers.
 */
using System;
using System.Threading;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Exceptions;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;
using Timer = Timers.Timer;

namespace LoadManagement
{
	public class ChargePointControlLoop : IChargePointControlLoop
	{
		#region Fields

		// needed for early logging
		private ILog _logger = LogManager.GetLogger(typeof(ChargePointControlLoop).FullName + "[<unknown>]: ");

		/// <summary>
		/// Guards _isStarted and the attaching or detaching of the forwarding handlers in Start and
		/// Stop.
		/// </summary>
		private readonly object _accessLock = new object();

		private uint? _slot;
		private IInterruptionManager _interruptionManager;
		private IChargingCurrentManager _chargingCurrentManager;
		private bool _isStarted;

		/// <summary>
		/// Latest values reported by the managers, cached from Configure onward so Start can replay
		/// them; null means nothing has been reported yet.
		/// </summary>
		private CurrentValue _actualCurrentValue;
		private InterruptionState? _actualInterruption;

        /// <summary>
        /// Event which is raised whenever the charging current changed
        /// </summary>
		public event EventHandler<CurrentEventArgs> ChargingCurrentChanged;

        /// <summary>
        /// Event which is raised whenever the interruption state changed
        /// </summary>
        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

		#endregion

		#region Public methods

		public void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio)
		{
			// Builds default managers; the current manager's interval is 120 seconds divided by
			// the scaling ratio, so a ratio of 4 gives 30 seconds, and the interruption manager
			// gets its own timer and the same ratio.
			Configure(slot, new InterruptionManager(slot, new Timer(), timeScalingRatio), new ChargingCurrentManager(slot, minLimit, maxLimit, TimeSpan.FromSeconds(120 / timeScalingRatio)));
		}

		public void Configure(uint slot, IInterruptionManager interruptionManager, IChargingCurrentManager chargingCurrentManager)
		{
			_logger = LogManager.GetLogger(string.Format("{0}[{1}]: ", GetType().FullName, slot));
			_slot = slot;
			_interruptionManager = interruptionManager;
			// Cache handlers are attached here rather than in Start, so values raised while the
			// loop is stopped are still recorded.
			_interruptionManager.InterruptionStateChanged += StoreInterruption;
			_chargingCurrentManager = chargingCurrentManager;
			_chargingCurrentManager.ChargingCurrentChanged += StoreChargingCurrent;
		}

		public void Start()
		{
			lock (_accessLock)
			{
				// Repeated Start calls return here, so the forwarding handlers are attached only
				// once.
				if (_isStarted)
				{
					return;
				}

				if (_chargingCurrentManager == null || _interruptionManager == null)
				{
					throw new InvalidOperationException("Not configured yet");
				}

				_interruptionManager.InterruptionStateChanged += ForwardInterruption;
				_chargingCurrentManager.ChargingCurrentChanged += ForwardChargingCurrent;
	
				_isStarted = true;
			}

			// The replay runs after the lock is released, so subscribers never run while
			// _accessLock is held; the interruption is sent before the current.
			if (_actualInterruption.HasValue)
			{
				ForwardInterruption(this, new ChargingInterruptionStateEventArgs(_actualInterruption.Value));
			}

			if (_actualCurrentValue != null)
			{
				ForwardChargingCurrent(this, new CurrentEventArgs(_actualCurrentValue));
			}
		}

		public void Stop()
		{
			// The allowance is withdrawn on every Stop call, even when the loop was never started
			// or is already stopped.
			_chargingCurrentManager?.ChargePointAllowanceChanged(Events.Allowance.NotAllowed);

			lock (_accessLock)
			{
				if (!_isStarted)
				{
					return;
				}

				_isStarted = false;

				if (_interruptionManager != null)
				{
					_interruptionManager.InterruptionStateChanged -= ForwardInterruption;
				}

				if (_chargingCurrentManager != null)
				{
					_chargingCurrentManager.ChargingCurrentChanged -= ForwardChargingCurrent;
				}
			}
		}

		public void KnxInterrupt(InterruptionState interruption)
		{
			if (_interruptionManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0:G}'", interruption));
				return;
			}

			_interruptionManager.KnxInterrupt(interruption);
		}

		public void ErrorStateChanged(ComponentSpecificErrorState value)
		{
			if (_chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0:G}'", value));
				return;
			}

			_chargingCurrentManager.ErrorStateChanged(value);
		}

		/// <summary>
		/// The warning goes to both managers, so both must be configured; if either is missing,
		/// neither receives it.
		/// </summary>
		public void OvercurrentWarning(OvercurrentState overcurrentState)
		{
			if (_interruptionManager == null || _chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0:G}'", overcurrentState));
				return;
			}

			_interruptionManager.OvercurrentWarning(overcurrentState);
			_chargingCurrentManager.OvercurrentWarning(overcurrentState);
		}

		public void ChargePointChargingCurrentChanged(CurrentValue currentValue)
		{
			if (_chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0}'", currentValue));
				return;
			}

			_chargingCurrentManager.ChargePointChargingCurrentChanged(currentValue);
		}

		public void PeakConsumerActiveChanged(bool isConsumerActive)
		{
			if (_chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0}'", isConsumerActive));
				return;
			}

			_chargingCurrentManager.PeakConsumerActiveChanged(isConsumerActive);
		}

		public void SmartMeterErrorStateChanged(bool hasError)
		{
			if (_chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0}'", hasError));
				return;
			}

			_chargingCurrentManager.SmartMeterErrorStateChanged(hasError);
		}

		public void ChargePointAllowanceChanged(Events.Allowance allowance)
		{
			if (_chargingCurrentManager == null)
			{
				_logger.Warn(string.Format("Configure not called yet. Ignore value '{0:G}'", allowance));
				return;
			}

			_chargingCurrentManager.ChargePointAllowanceChanged(allowance);
		}

		protected virtual void OnChargingCurrentChanged(CurrentEventArgs args)
		{
			if (!_slot.HasValue)
			{
				_logger.Warn(string.Format("Configured is not called yet. Ignore value '{0}", args.Value));
				return;
			}

			// Subscribers get the boxed slot number as sender rather than this instance, which
			// lets one handler tell the slots apart.
			ChargingCurrentChanged?.Invoke(_slot.Value, args);
		}

		protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs args)
		{
			if (!_slot.HasValue)
			{
				_logger.Warn(string.Format("Configured is not called yet. Ignore value '{0:G}", args.Value));
				return;
			}

			InterruptionStateChanged?.Invoke(_slot.Value, args);
		}

		#region Eventing related methods

		private void ForwardChargingCurrent(object sender, CurrentEventArgs args)
		{
			OnChargingCurrentChanged(args);
		}

		private void ForwardInterruption(object sender, ChargingInterruptionStateEventArgs args)
		{
			OnInterruptionStateChanged(args);
		}

		/// <summary>
		/// Runs on every manager event whether or not the loop is started, which keeps the replay
		/// values current.
		/// </summary>
		private void StoreChargingCurrent(object sender, CurrentEventArgs args)
		{
			_actualCurrentValue = args.Value;
		}

		private void StoreInterruption(object sender, ChargingInterruptionStateEventArgs args)
		{
			_actualInterruption = args.Value;
		}

		#endregion

		#endregion

		public void Dispose()
		{
			// Stop runs first so the allowance is withdrawn and forwarding ends; after this both
			// managers are null, and later input calls are only logged.
			Stop();

			if (_interruptionManager != null)
			{
				_interruptionManager.InterruptionStateChanged -= StoreInterruption;
				_interruptionManager.Dispose();
				_interruptionManager = null;
			}

			if (_chargingCurrentManager != null)
			{
				_chargingCurrentManager.ChargingCurrentChanged -= StoreChargingCurrent;
				_chargingCurrentManager.Dispose();
				_chargingCurrentManager = null;
			}
		}
	}
}
