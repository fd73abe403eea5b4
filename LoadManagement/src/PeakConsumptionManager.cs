/*
 * Wraps the peak consumption state machine with a one-shot timer. Each signalled peak consumer
 * activity turns the lock on and restarts the timer, and when the timer elapses the lock is
 * released. The state machine reports its state on every evaluation; this class forwards only
 * changes, with the state machine as sender. Dispose stops and detaches both and sets them to
 * null.
 */
using System;
using System.Timers;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using Timers;
using Timer = Timers.Timer;

namespace LoadManagement
{
    public class PeakConsumptionManager : IPeakConsumptionManager
    {
        /// <summary>
        /// Default lock time of 20 s; Configure replaces it.
        /// </summary>
        private static readonly TimeSpan PeakConsumerResetTimeout = TimeSpan.FromSeconds(20);
        private ITimer _peakConsumerLockReset;
        private IPeakConsumptionStateMachine _stateMachine;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PeakConsumptionManager).FullName);

        public PeakConsumptionManager()
            : this(new Timer(), new PeakConsumptionStateMachine())
        {
        }

        public PeakConsumptionManager(ITimer timer, IPeakConsumptionStateMachine stateMachine)
        {
            _peakConsumerLockReset = timer;
            _stateMachine = stateMachine;

            // One-shot timer: the lock is released once per countdown, not repeatedly.
            _peakConsumerLockReset.AutoReset = false;
            _peakConsumerLockReset.Interval = PeakConsumerResetTimeout.TotalMilliseconds;
            _peakConsumerLockReset.Elapsed += UnsetPeakConsumerActive;
            
            _stateMachine.PeakConsumerActivityChanged += OnPeakConsumerActivityChanged;
        }

        public void Configure(TimeSpan lockTime)
        {
            _peakConsumerLockReset.Interval = lockTime.TotalMilliseconds;
        }

        public void SignalPeakConsumerActivity()
        {
            Logger.Debug("Peak consumer activity signaled");
            // Stop then Start restarts the countdown, so each signal extends the lock by a full
            // interval from now. With the 20 s default, signals at 0 s and 15 s release the lock
            // at 35 s.
            _peakConsumerLockReset.Stop();
            _stateMachine?.PeakConsumerLockChanged(true);
            _peakConsumerLockReset.Start();
        }

        public void SignalSmartMeterReading()
        {
            Logger.Debug("New available base current signaled");
            _stateMachine?.SignalSmartMeterReading();
        }

        public void Dispose()
        {
            if (_peakConsumerLockReset != null)
            {
                _peakConsumerLockReset.Stop();
                _peakConsumerLockReset.Elapsed -= UnsetPeakConsumerActive;
                _peakConsumerLockReset.Dispose();
                _peakConsumerLockReset = null;
            }

            if (_stateMachine != null)
            {
                _stateMachine.PeakConsumerActivityChanged -= OnPeakConsumerActivityChanged;
                _stateMachine = null;
            }
        }

        public event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;

        private void UnsetPeakConsumerActive(object sender, ElapsedEventArgs args)
        {
            Logger.Debug("Peak consumer activity changed to inactive");
            _stateMachine?.PeakConsumerLockChanged(false);
        }
        
        /// <summary>
        /// Last forwarded activity. It is null until the first event, so the first state always
        /// passes.
        /// </summary>
        private PeakConsumerActivity? _currentState;
        
        protected virtual void OnPeakConsumerActivityChanged(object sender, PeakConsumerActivityEventArgs args)
        {
            if (_currentState.HasValue && _currentState.Value == args.Value)
            {
                // ignore double state changes
                return;
            }
            Logger.Info($"Peak consumer: '{args.Value}'");
            PeakConsumerActivityChanged?.Invoke(sender, args);
            _currentState = args.Value;
        }
    }
}
