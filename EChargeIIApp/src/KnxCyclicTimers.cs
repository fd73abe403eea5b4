/*
 * Builds, starts and tears down up to three timers, for error, current power/energy and
 * temperature sending, from the configured sending behaviors. SetupCyclicTimers must run before
 * Start, because Start only starts timers that are not null. ResetAllTimers stops, disposes and
 * nulls each timer, so a later Start does nothing until SetupCyclicTimers runs again. What happens
 * when a timer elapses is decided by the caller-supplied factory, not here.
 */
using System;
using log4net;
using Timers;
using EChargeIIApp.ETSConfiguration;
using static EChargeIIApp.ETSConfiguration.EtsConfiguration;

namespace EChargeIIApp
{
    /// <summary>
    /// Owns the three cyclic send timers. A timer is created only for OnChangeAndCyclic or
    /// Cyclic, and is null for OnChange.
    /// </summary>
    public class KnxCyclicTimers
    {
        /// <summary>
        /// Receives the behavior type a timer is needed for. SetupTimerFromConfig then sets the
        /// interval, auto-reset and synchronizing object on whatever it returns.
        /// </summary>
        private readonly Func<ETSConfiguration.SendingBehaviorType, ITimer> _createTimer;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KnxCyclicTimers).FullName);

        public KnxCyclicTimers(Func<ETSConfiguration.SendingBehaviorType, ITimer> createTimer)
        {
            _createTimer = createTimer;
        }

        public ITimer FaultTimer { get; private set; }
        public ITimer CurrentPowerTimer { get; private set; }
        public ITimer TemperatureTimer { get; private set; }

        public void SetupCyclicTimers(SendingBehaviors sendingBehaviors)
        {
            Logger.Info("Configure cyclic eventing");
            // Each line indexes the Type collection directly, so the configuration must hold an
            // entry for every one of the three behavior types.
            FaultTimer = SetupTimerFromConfig(ETSConfiguration.SendingBehaviorType.Error, sendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Error]);
            CurrentPowerTimer = SetupTimerFromConfig(ETSConfiguration.SendingBehaviorType.CurrentPowerEnergy, sendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.CurrentPowerEnergy]);
            TemperatureTimer = SetupTimerFromConfig(ETSConfiguration.SendingBehaviorType.Temperature, sendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Temperature]);
        }

        public void Start()
        {
            // The null-conditional calls skip types configured as OnChange, which have no timer.
            CurrentPowerTimer?.Start();
            TemperatureTimer?.Start();
            FaultTimer?.Start();
        }

        public void ResetAllTimers()
        {
            if (CurrentPowerTimer != null)
            {
                CurrentPowerTimer.Stop();
                CurrentPowerTimer.Dispose();
                CurrentPowerTimer = null;
            }

            if (TemperatureTimer != null)
            {
                TemperatureTimer.Stop();
                TemperatureTimer.Dispose();
                TemperatureTimer = null;
            }

            if (FaultTimer != null)
            {
                FaultTimer.Stop();
                FaultTimer.Dispose();
                FaultTimer = null;
            }
        }

        private ITimer SetupTimerFromConfig(ETSConfiguration.SendingBehaviorType sendingBehaviorType, ETSConfiguration.SendingBehavior sendingBehavior)
        {
            switch (sendingBehavior.SendingType)
            {
                case CoSendingType.OnChange:
                    Logger.Info($"   {sendingBehaviorType}: cyclic sending disabled");
                    return null;
                case CoSendingType.OnChangeAndCyclic:
                case CoSendingType.Cyclic:
                    var timer = _createTimer(sendingBehaviorType);
                    // The interval is configured in seconds and the timer takes milliseconds, so
                    // 30 s becomes 30000.0.
                    timer.Interval = Convert.ToDouble(sendingBehavior.Interval * 1000);
                    // With AutoReset off, the timer fires once per Start, so repeated sending
                    // depends on it being started again after each elapse.
                    timer.AutoReset = false;
                    // Elapse callbacks are marshalled through a SyncInvoke built with this class's
                    // logger.
                    timer.SynchronizingObject = new SyncInvoke(Logger);
                    Logger.Info($"   {sendingBehaviorType}: cyclic sending with {sendingBehavior.Interval} s interval");
                    return timer;
                default:
                    // Any sending type other than the three handled ones throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
