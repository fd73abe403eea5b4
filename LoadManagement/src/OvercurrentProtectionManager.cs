/*
 * Decides whether the charge points' combined current exceeds the available current, and raises
 * OvercurrentChanged when that verdict changes. A mode calculator receives per-slot setpoint
 * readings and allowances and reports a protection mode, which is cached. The available base
 * current and the current sum are cached as they arrive. Only a base current update triggers
 * evaluation, which passes the three cached values to the determinator and raises the event
 * outside the lock. The input methods throw until one of the Configure overloads has run.
 */
using System;
using System.Collections.Generic;
using HardwareComponents;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using UnitValues;

namespace LoadManagement
{
	public class OvercurrentProtectionManager : IOvercurrentProtectionManager
	{
		#region Fields

		private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionManager).FullName);

		/// <summary>
		/// Serializes updates to the cached mode, base current and sum, and the evaluation that
		/// reads them.
		/// </summary>
		private readonly object _accessLock = new object();

		private IOvercurrentProtectionModeCalculator _modeCalculator;
		private IOvercurrentDeterminator _overcurrentDeterminator;

		// observer states
		private OvercurrentProtectionMode? _protectionMode;
		private CurrentValue _baseCurrent;
		private CurrentValue _currentSum;

		/// <summary>
		/// The last state reported; it is used to suppress repeated events that carry the same
		/// state.
		/// </summary>
		private OvercurrentState? _actualState;

		#endregion

		#region Interface methods
		public void Dispose()
		{
			lock (_accessLock)
			{
				if (_modeCalculator != null)
				{
					_modeCalculator.OvercurrentProtectionModeChanged -= HandleProtectionModeChange;
				}
			}
		}

		public void Configure(Dictionary<uint, CurrentLimits> currentLimits)
		{
			if (currentLimits == null)
			{
				throw new InvalidOperationException("Current limit mapping is null");
			}

			if (currentLimits.Count == 0)
			{
				throw new InvalidOperationException("At least one slot is required");
			}

			var baseCurrentPerSlot = new Dictionary<uint, CurrentValue>();
			foreach (var entry in currentLimits)
			{
				// Slot keys must be 1 or higher; a key of 0 is rejected.
				if (entry.Key == 0)
				{
					throw new InvalidOperationException("1-based slot number required");
				}

				if (entry.Value.Min == null)
				{
					throw new ArgumentNullException(string.Format("Slot {0}: Min is null", entry.Key));
				}

				baseCurrentPerSlot.Add(entry.Key, entry.Value.Min);
			}

			// The mode calculator receives only each slot's minimum current as that slot's base
			// current.
			_modeCalculator = new OvercurrentProtectionModeCalculator(new OvercurrentProtectionModeCalculator.ConditionEvaluator(), baseCurrentPerSlot);
			_overcurrentDeterminator = new OvercurrentDeterminator();

			SetupEventing();
		}

		public void Configure(IOvercurrentProtectionModeCalculator calculator, IOvercurrentDeterminator determinator)
		{
			_modeCalculator = calculator;
			_overcurrentDeterminator = determinator;

			SetupEventing();
		}

		public void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value)
		{
			Logger.Debug(string.Format("Slot {0}: Current reading changed to {1}", slot, value));
            if (_modeCalculator == null)
            {
				throw new InvalidOperationException("Configure not called yet.");
            }
			_modeCalculator.ChargingCurrentSetpointChanged(slot, value);
		}

		public void ChargePointAllowanceChanged(uint slot, Events.Allowance allowance)
		{
			Logger.Debug(string.Format("Slot {0}: Allowance changed to {1:G}", slot, allowance));
			if (_modeCalculator == null)
			{
				throw new InvalidOperationException("Configure not called yet.");
			}
			_modeCalculator.ChargePointAllowanceChanged(slot, allowance);
		}

		public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
		{
			OvercurrentState? newState = null;

			lock (_accessLock)
			{
				Logger.Debug(string.Format("Available base current changed to {0}", baseCurrent));
                if (_overcurrentDeterminator == null)
                {
					throw new InvalidOperationException("Configure not called yet.");
                }
				_baseCurrent = baseCurrent;
				newState = Evaluate();
			}

			if (newState.HasValue)
			{
				// The event is raised after the lock is released, so handlers do not run while it
				// is held.
				OnOvercurrentChanged(new OvercurrentEventArgs(newState.Value));
			}
		}

		public void UpdateChargePointsCurrentSum(CurrentValue currentSum)
		{
			lock (_accessLock)
			{
				Logger.Debug(string.Format("Charging current sum changed to {0}", currentSum));
				if (_overcurrentDeterminator == null)
				{
					throw new InvalidOperationException("Configure not called yet.");
				}
				// The sum is only stored here; it takes effect at the next base current update,
				// since only that call triggers evaluation.
				_currentSum = currentSum;
			}
		}

		public event EventHandler<OvercurrentEventArgs> OvercurrentChanged;

		protected virtual void OnOvercurrentChanged(OvercurrentEventArgs overcurrentEventArgs)
		{
			Logger.Info(string.Format("Overcurrent state changed to {0:G}", overcurrentEventArgs.Value));
			OvercurrentChanged?.Invoke(this, overcurrentEventArgs);
		}

		#endregion

		#region Private methods

		private void SetupEventing()
		{
			_modeCalculator.OvercurrentProtectionModeChanged += HandleProtectionModeChange;
		}

		private void HandleProtectionModeChange(object sender, OvercurrentProtectionModeEventArgs args)
		{
			lock (_accessLock)
			{
				Logger.Debug(string.Format("Overcurrent protection mode changed to {0:G}", args.Value));
				// A mode change is cached without evaluating; it is applied at the next base
				// current update.
				_protectionMode = args.Value;
			}
		}

		private OvercurrentState? Evaluate()
		{
			// Returns null until the mode, the base current and the sum have each been reported at
			// least once.
			if (!_protectionMode.HasValue || _baseCurrent == null || _currentSum == null)
			{
				Logger.Debug("Not all required states available yet");
				return null;
			}

			var newState =
				_overcurrentDeterminator.Evaluate(_protectionMode.Value, _baseCurrent, _currentSum);

			// A null return also means no change, so two evaluations in a row that give the same
			// state raise the event only once.
			if (_actualState == newState)
			{
				Logger.Debug(string.Format("State unchanged {0}", _actualState));
				return null;
			}

			_actualState = newState;
			return newState;
		}

		#endregion
	}
}
