/*
 * Delays a charge point's error report. An Active report starts a timer, and Active is passed on
 * only when the timer elapses. Any other report stops the timer and passes Inactive on at once.
 * Evaluate drops repeats of the last state passed on. DelayedErrorStateChanged uses the slot
 * number as sender, and Configure must run first because ChargePointErrorChanged throws without a
 * slot.
 */
using System;
using System.Timers;
using HardwareComponents.ChargePoints;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using Timers;
using Timer = Timers.Timer;

namespace LoadManagement
{
    public class ChargePointErrorDelayor : IChargePointErrorDelayor, IDisposable
    {
        private readonly ITimer _errorActiveTimer;
        private TimeSpan _delayedErrorInterval = TimeSpan.FromSeconds(90);
        private uint? _slot;
        private ILog _logger;

        public ChargePointErrorDelayor()
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + "<unknown>" + "]: ");

            // AutoReset false makes the timer fire once per start. The injected-timer constructor
            // sets neither AutoReset nor Interval; the interval comes from Configure.
            _errorActiveTimer = new Timer {Interval = _delayedErrorInterval.TotalMilliseconds, AutoReset = false};
            _errorActiveTimer.Elapsed += ErrorActiveTimerElapsed;
        }

        public ChargePointErrorDelayor(ITimer timer)
        {
            _errorActiveTimer = timer;
            _logger = LogManager.GetLogger(GetType().FullName + "[" + "<unknown>" + "]: ");
            _errorActiveTimer.Elapsed += ErrorActiveTimerElapsed;
        }

        public void Configure(uint slot, double timeScalingRatio)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;
            // The 90 second delay is divided by the ratio: 2 gives 45 seconds and 0.5 gives 180. A
            // ratio of zero gives an infinite value, which TimeSpan.FromSeconds rejects.
            _delayedErrorInterval = TimeSpan.FromSeconds(90 / timeScalingRatio);
            _errorActiveTimer.Interval = _delayedErrorInterval.TotalMilliseconds;
        }

        public void ChargePointErrorChanged(ComponentSpecificErrorState errorState)
        {
            if (_slot == null)
            {
                _logger.Error("Configured is not called yet - slot empty");
                // ReSharper disable once NotResolvedInText
                throw new InvalidOperationException();
            }

            _logger.Debug($"Received error state -> {errorState:G}");

            // Repeated Active reports do not restart the timer, so the delay counts from the
            // first report.
            if (errorState == ComponentSpecificErrorState.Active)
            {
                if (!_timerIsActive)
                {
                    _logger.Debug($"Error changed to -> {errorState:G}, start Timer for {_delayedErrorInterval.TotalSeconds} seconds");
                    _errorActiveTimer.Start();
                    _timerIsActive = true;
                }
                else
                {
                    _logger.Debug("  Timer already running");
                }
            }
            else
            {
                if (_timerIsActive)
                {
                    _logger.Debug("  Stop active timer");
                    _errorActiveTimer.Stop();
                    _timerIsActive = false;
                }

                // Inactive is evaluated on every clear, but an event is raised only if Active had
                // been reported before.
                Evaluate(new DelayedErrorStateEventArgs(ComponentSpecificErrorState.Inactive));
            }
        }

        /// <summary>
        /// The timer is disposed even when it was passed in.
        /// </summary>
        public void Dispose()
        {
            _errorActiveTimer.Stop();
            _errorActiveTimer.Elapsed -= ErrorActiveTimerElapsed;
            _errorActiveTimer.Dispose();
        }

        /// <summary>
        /// This stays true after the timer has fired, so later Active reports neither restart the
        /// timer nor re-raise until a clear resets it.
        /// </summary>
        private bool _timerIsActive;
        /// <summary>
        /// This defaults to the first enum member. The first Inactive therefore raises nothing,
        /// provided that member is Inactive.
        /// </summary>
        private ComponentSpecificErrorState _currentErrorState;

        /// <summary>
        /// This is reached only after Active has persisted for the whole interval without a clear.
        /// </summary>
        private void ErrorActiveTimerElapsed(object sender, ElapsedEventArgs args)
        {
            Evaluate(new DelayedErrorStateEventArgs(ComponentSpecificErrorState.Active));
        }

        private void Evaluate(DelayedErrorStateEventArgs delayedErrorStateEventArgs)
        {
            // Comparing with the last state passed on means repeated clears raise only once.
            if (_currentErrorState != delayedErrorStateEventArgs.Value)
            {
                _currentErrorState = delayedErrorStateEventArgs.Value;
                OnDelayedErrorStateChanged(delayedErrorStateEventArgs);
            }
        }

        protected virtual void OnDelayedErrorStateChanged(DelayedErrorStateEventArgs args)
        {
            if (_slot == null)
            {
                // Evaluate has already stored the state, so a value dropped here is not sent again
                // for that same state.
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value:G}");
                return;
            }

            DelayedErrorStateChanged?.Invoke(_slot.Value, args);
        }

        public event EventHandler<DelayedErrorStateEventArgs> DelayedErrorStateChanged;
    }
}
