/*
 * Front object that holds one ISmartMeterManagerLogic and forwards every call and event
 * subscription to it. Configure must run before Start, CurrentValueChanged,
 * UpdateChargePointsCurrentSum or any event add or remove; each of these throws
 * InvalidOperationException while no logic is set. Configure either builds the dynamic or static
 * logic from the mode or takes an injected one. Calling it again replaces the logic, and handlers
 * added earlier stay attached to the previous logic object. Dispose releases the logic and returns
 * the manager to the unconfigured state.
 */
using System;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using UnitValues;

namespace LoadManagement
{
    /// <inheritdoc cref="ISmartMeterManager"/>
    public class SmartMeterManager : ISmartMeterManager
    {
        /// <summary>
        /// The configured logic; null before Configure and after Dispose, which every guarded
        /// member checks.
        /// </summary>
        private ISmartMeterManagerLogic _logic;

        /// <inheritdoc />
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> invalid, <paramref name="timeout"/> invalid</exception>
        public void Configure(LoadManagementMode mode, SmartMeterPhases numUsedPhases, TimeSpan timeout, CurrentValue protectionPathFuse, CurrentValue loadReserve)
        {
            // Dynamic receives all settings, while Static uses only fuse and reserve, so phases
            // and timeout have no effect there. Constructor exceptions, such as a null fuse in
            // static mode, propagate unchanged.
            switch (mode)
            {
                case LoadManagementMode.Dynamic:
                    _logic = new SmartMeterManagerLogicDynamic(numUsedPhases, timeout, protectionPathFuse, loadReserve);
                    break;
                case LoadManagementMode.Static:
                    _logic = new SmartMeterManagerLogicStatic(protectionPathFuse, loadReserve);
                    break;
                default:
                    // Reached only with an enum value other than Dynamic or Static, for example a
                    // cast integer; _logic then keeps its previous value.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <inheritdoc />
        public void Configure(ISmartMeterManagerLogic logic)
        {
            // Takes the logic as given; a null argument leaves the manager unconfigured.
            _logic = logic;
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">Not configured yet</exception>
        public void Start()
        {
            if (_logic == null)
            {
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            // The static logic raises its Alive and base current events during this call, so
            // handlers must be subscribed before Start to receive them.
            _logic.Start();
        }

        /// <inheritdoc />
        public event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged
        {
            // Handlers are attached directly to the logic's event, so the sender they receive is
            // the logic object, not this manager.
            add
            {
                if (_logic == null)
                {
                    throw new InvalidOperationException("SmartMeterManager not configured");
                }

                _logic.AvailableBaseCurrentChanged += value;
            }
            remove
            {
                if (_logic == null)
                {
                    throw new InvalidOperationException("SmartMeterManager not configured");
                }

                _logic.AvailableBaseCurrentChanged -= value;
            }
        }

        /// <inheritdoc />
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged
        {
            // Forwards the same way as AvailableBaseCurrentChanged, so Configure must have run
            // before subscribing.
            add
            {
                if (_logic == null)
                {
                    throw new InvalidOperationException("SmartMeterManager not configured");
                }

                _logic.SmartMeterLifeStateChanged += value;
            }
            remove
            {
                if (_logic == null)
                {
                    throw new InvalidOperationException("SmartMeterManager not configured");
                }

                _logic.SmartMeterLifeStateChanged -= value;
            }
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">Not configured yet</exception>
        public void CurrentValueChanged(SmartMeterReading value)
        {
            if (_logic == null)
            {
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            // The static logic throws InvalidOperationException for any reading, so readings must
            // only be fed in dynamic mode.
            _logic.CurrentValueChanged(value);
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException">Not configured yet</exception>
        public void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints)
        {
            if (_logic == null)
            {
                throw new InvalidOperationException("SmartMeterManager not configured");
            }

            // The static logic ignores the sum; the dynamic logic passes it to its calculator.
            _logic.UpdateChargePointsCurrentSum(currentSum, contributingChargePoints);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The null-conditional call lets Dispose run repeatedly or before Configure; clearing
            // _logic makes every later guarded call throw.
            _logic?.Dispose();
            _logic = null;
        }
    }
}
