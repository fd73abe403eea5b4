/*
 * Decides when charging is complete from the measured current and the car connection. A current
 * below the threshold while the car is connected starts a one-shot timer. If the timer runs out
 * before anything stops it, ChargingCompleted is raised. A current at or above the threshold, or a
 * car that is no longer connected, stops the timer and raises ChargingActive. While the monitoring
 * state is Inactive, inputs are ignored and the timer is stopped. _timerLocker protects
 * _timerStarted and the start and stop calls, which are shared between the update callers and the
 * timer's Elapsed callback.
 */
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using log4net;

using System;
using System.Timers;
using Timers;

using UnitValues;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace HardwareComponents.ChargePoints;

public class ChargingCompletedMonitoring : IChargingCompletedMonitoring
{
    private bool _disposed;
    private readonly ILog _logger;
    private MonitoringOperatingState _monitoringOperatingState;
    private CarConnection _carConnection;
    private bool _timerStarted;
    private readonly ITimer _monitoringTimer;
    /// <summary>
    /// True only when the three-argument constructor created the timer; only an owned timer is
    /// disposed here.
    /// </summary>
    private readonly bool _chargingCompletedTimerOwner;
    private CurrentValue _lastCurrentValue;
    /// <summary>
    /// This flag and the one below limit debug logging to once for each distinct current value.
    /// </summary>
    private bool _monitoringInactiveDebugMessageLogged;
    private bool _thresholdDebugMessageLogged;
    
    private readonly CurrentValue _chargingCompletedThreshold;
    private TimeSpan _chargingCompletedTimeSpan;
    public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;

    /// <summary>
    /// The chained constructor runs first, including InitTimer, and then this body marks the new
    /// timer as owned.
    /// </summary>
    public ChargingCompletedMonitoring(CurrentValue chargingCompletedThreshold, TimeSpan chargingCompletedTimeSpan, uint chargePointSlot)
        :this(chargingCompletedThreshold, chargingCompletedTimeSpan, new Timers.Timer(), chargePointSlot)
    {
        _chargingCompletedTimerOwner = true;
    }

    private readonly object _timerLocker = new();
    
    public ChargingCompletedMonitoring(CurrentValue chargingCompletedThreshold, TimeSpan chargingCompletedTimeSpan, ITimer monitoringTimer, uint chargePointSlot)
    {
        _logger = LogManager.GetLogger(GetType().FullName + "[" + chargePointSlot.ToString() + "]: ");
        
        _chargingCompletedThreshold = chargingCompletedThreshold;
        _chargingCompletedTimeSpan = chargingCompletedTimeSpan;
        _monitoringTimer = monitoringTimer;
       
        InitTimer();
        
        _logger.Debug($"Monitoring initialized with threshold = {_chargingCompletedThreshold}, time = {_chargingCompletedTimeSpan} and state = {_monitoringOperatingState:G}.");
    }

    ~ChargingCompletedMonitoring()
    {
        Dispose(false);
    }

    public void UpdateCurrentValue(CurrentValue currentValue)
    {
        // A changed value resets both log flags; for example, the readings 5 A, 5 A, 6 A produce
        // debug lines for the first 5 A and for 6 A only.
        if (_lastCurrentValue == null || _lastCurrentValue != currentValue)
        {
            _lastCurrentValue = currentValue;
            _monitoringInactiveDebugMessageLogged = false;
            _thresholdDebugMessageLogged = false;
        }
        
        if (_monitoringOperatingState == MonitoringOperatingState.Inactive)
        {
            if (!_monitoringInactiveDebugMessageLogged)
            {
                _logger.Debug($"Monitoring inactive. Ignoring current value {currentValue}");
                _monitoringInactiveDebugMessageLogged = true;
            }
            return;
        }
        
        lock (_timerLocker)
        {
            // A value equal to the threshold is not below it, so it stops the timer just like a
            // higher value.
            if (currentValue < _chargingCompletedThreshold && _carConnection == CarConnection.Connected)
            {
                if (!_thresholdDebugMessageLogged)
                {
                    _logger.Debug($"Current {currentValue} below threshold");
                    _thresholdDebugMessageLogged = true;
                }
                
                // StartTimer does nothing while the timer is already running, so the countdown is
                // measured from the first low reading, not the latest.
                StartTimer();
                return;
            }
            
            StopTimer();
        }
        
        // Raised on every call that reaches this point, not only when the state changes.
        OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
    }

    public void UpdateCarConnection(CarConnection carConnection)
    {
        _logger.Debug($"New car connection state received: {carConnection:G}");
        
        // Stored even while monitoring is inactive, so later current updates use the latest
        // connection state.
        _carConnection = carConnection;

        if (_monitoringOperatingState == MonitoringOperatingState.Inactive)
        {
            _logger.Debug("Monitoring inactive. Ignore value.");
            return;
        }
        
        if (carConnection == CarConnection.Connected)
        {
            // A connection alone does not start the timer; that is left to the next low current
            // value.
            return;
        }

        lock (_timerLocker)
        {
            StopTimer();
        }
        
        OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
    }

    public void SetMonitoringState(MonitoringOperatingState monitoringOperatingState)
    {
        // Setting the same state again does nothing, so no duplicate ChargingActive is raised.
        if (_monitoringOperatingState == monitoringOperatingState)
        {
            return;
        }
        
        _logger.Debug($"Set monitoring state {monitoringOperatingState:G}.");
        if (monitoringOperatingState == MonitoringOperatingState.Active)
        {
            if (_monitoringOperatingState == MonitoringOperatingState.Inactive)
            {
                // Only the change from Inactive to Active announces ChargingActive.
                OnChargingCompletedStateChanged(ChargingCompletedState.ChargingActive);
            }
        }else{
            // Every state other than Active stops any running countdown.
            lock (_timerLocker)
            {
                StopTimer();
            }
        }

        _monitoringOperatingState = monitoringOperatingState;
    }
    
    public void Dispose()
    {
        if (_disposed)
            return;

        _logger.Debug("Called Dispose.");

        Dispose(true);
        
        GC.SuppressFinalize(this);

    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_timerLocker)
            {
                if (_monitoringTimer != null)
                {
                    // The handler is always removed, so an injected timer that outlives this
                    // object no longer calls back into it.
                    _monitoringTimer.Elapsed -= TimerElapsed;
                }

                // An injected timer belongs to the caller and is left undisposed.
                if (_chargingCompletedTimerOwner)
                {
                    _logger.Debug("Call Timer Dispose.");
                    _monitoringTimer?.Dispose();
                }
            }
        }
        _disposed = true;
    }
    
    private void InitTimer()
    {
        if (_monitoringTimer == null)
        {
            _logger.Error("Timer is null.");
            return;
        }

        lock (_timerLocker)
        {
            // _timerStarted is still false during construction, so this stop only matters if
            // InitTimer runs again.
            if (_timerStarted)
            {
                StopTimer();
            }
        }

        // AutoReset false makes the timer one-shot; for example, a five-minute time span gives an
        // interval of 300000 ms.
        _monitoringTimer.AutoReset = false;
        _monitoringTimer.Interval = _chargingCompletedTimeSpan.TotalMilliseconds;
        _monitoringTimer.Elapsed += TimerElapsed;
    }
    
    private void StartTimer()
    {
        if (_monitoringTimer == null)
        {
            _logger.Error("Timer is null.");
            return;
        }
        
        if (_timerStarted)
        {
            return;
        }
        
        _monitoringTimer.Start();
        _logger.Debug($"Start timer with interval {_chargingCompletedTimeSpan.TotalMilliseconds}.");
        
        _timerStarted = true;
    }
    
    private void StopTimer()
    {
        if (_monitoringTimer == null)
        {
            _logger.Error("Timer is null.");
            return;
        }

        if (!_timerStarted)
        {
            return;
        }
        
        _monitoringTimer.Stop();
        _logger.Debug("Timer stopped.");
      
        _timerStarted = false;
    }

    private void TimerElapsed(Object source, ElapsedEventArgs e)
    {
        _logger.Debug($"The Elapsed event was raised at {e?.SignalTime}");
        
        // This check runs outside the lock; an Inactive state suppresses the completion signal.
        if (_monitoringOperatingState == MonitoringOperatingState.Inactive)
        {
            _logger.Info("Currently interrupted. Do not signal charging complete.");
            return;
        }

        lock (_timerLocker)
        {
            // If StopTimer ran after the timer fired but before this lock was taken, the flag is
            // already false and no completion is signalled.
            if (!_timerStarted)
            {
                return;
            }
            
            // Clearing the flag lets a later low current start a new countdown.
            _timerStarted = false;
        }

        OnChargingCompletedStateChanged(ChargingCompletedState.ChargingCompleted);
    }
    
    private void OnChargingCompletedStateChanged(ChargingCompletedState state)
    {
        ChargingCompletedStateChanged?.Invoke(this, new ChargingCompletedStateEventArgs(state));
    }
}
