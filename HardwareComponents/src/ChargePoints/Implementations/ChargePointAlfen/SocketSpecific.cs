/*
 * Drives one charging socket through a shared Modbus register provider: commands run as one-off
 * scheduler jobs, and readings are polled on timers and raised as events. PrepareBeforeConnection
 * must come first, because it stores the scheduler every command depends on and adds the status,
 * current, power and energy polls only for events that already have handlers. Setpoint writes and
 * interruption switching go to a zero-current manager together with this class's own read and
 * write delegates. The last read or written setpoint is cached under a lock so a periodic
 * valid-time check can write it again, and register and parse errors are reported back to the
 * provider.
 */
using ErrorHandler;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Events;
using Schedulers;
using System;
using System.Linq;
using System.Threading.Tasks;
using UnitValues;
using Errors = ErrorHandler.Errors;

namespace HardwareComponents.ChargePoints.Implementations.ChargePointAlfen
{
    public class SocketSpecific : IChargePointAlfenSocket
    {
        #region Attributes

        #region Private

        /// <summary>
        /// Holding-register start addresses, always paired with ClientId; each read below states
        /// how many registers it takes from its start.
        /// </summary>
        private const ushort Mode3StateRegister = 1201;
        private const ushort ChargingCurrentValidTimeRegister = 1208;
        private const ushort ChargingCurrentRegister = 1210;
        private const ushort ActiveHardwareLevelRegister = 1215;
        private const ushort ChargingCurrentL1Register = 320;
        private const ushort ChargingPowerTotalRegister = 344;
        private const ushort ChargingEnergyTotalRegister = 374;

        /// <summary>
        /// Guards _lastChargingCurrentRegisterValue and keeps setpoint writes, the caching read and
        /// the valid-time check from interleaving. C# locks are re-entrant, so
        /// WriteChargingCurrentSetpoint can run while this lock is already held, as it does from
        /// ReadCurrentSetpointValidTime.
        /// </summary>
        private readonly object _lastChargingCurrentLock = new object( );
        private log4net.ILog _logger;
        private IMultiChargePointRegisterProvider _multiChargePointRegisterProvider;
        /// <summary>
        /// Stays null until the first successful setpoint read or write, and while it is null the
        /// valid-time check does nothing.
        /// </summary>
        private CurrentValue _lastChargingCurrentRegisterValue = null;
        private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;
        /// <summary>
        /// Set only by PrepareBeforeConnection; until then the public command methods finish at
        /// once without touching the device.
        /// </summary>
        private IScheduler _scheduler;

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes to the manager's setpoint change so it is re-raised from this socket; Dispose
        /// removes that subscription. The byte address becomes ClientId, which every register call
        /// uses.
        /// </summary>
        public SocketSpecific( IMultiChargePointRegisterProvider multiChargePointRegisterProvider, log4net.ILog logger, byte clientAddress, IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager )
        {
            _multiChargePointRegisterProvider = multiChargePointRegisterProvider;
            _logger = logger;

            ClientId = new ModbusIndividualAddress( clientAddress );

            _setpointZeroCurrentManager = setpointZeroCurrentManager;
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;
        }

        #endregion
        #region Properties

        #region Public

        #region IChargePointAlfenSocket Members

        public ModbusIndividualAddress ClientId { get; }

        public CurrentLimits LoadCurrentLimits { get; set; }

        #endregion

        #endregion

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Inside a one-off scheduler job, the manager receives the uncached register read and
        /// WriteChargingCurrentSetpoint as delegates.
        /// </summary>
        public async Task SwitchInterruptionState( InterruptionState state )
        {
            await ( _scheduler?.DoOnce( ( ) => {
                _setpointZeroCurrentManager.SwitchInterruptionState( state, ReadChargingCurrentSetpointValue, WriteChargingCurrentSetpoint );
            } ) ?? Task.CompletedTask );
        }

        /// <summary>
        /// Validation happens inside the scheduled job, so a rejected value is logged and reported
        /// as ValueOutOfRange against the setpoint register instead of being thrown. For example,
        /// 40 A or NaN is dropped, while 0 A and 32 A are passed on to the manager.
        /// </summary>
        public async Task SetChargingCurrentSetpoint( CurrentValue setpoint )
        {
            await ( _scheduler?.DoOnce( ( ) => {
                if( setpoint.IsNaN || setpoint.AsAmpere < 0 || setpoint.AsAmpere > 32 )
                {
                    _logger.Error( $"ChargingCurrent out of range (<0 or >32): {setpoint.ToAmpereString( )}" );
                    _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Write, Errors.FunctionSpecificErrors.ValueOutOfRange, ChargingCurrentRegister, true );
                    return;
                }

                _setpointZeroCurrentManager.SetChargingCurrentSetpoint( setpoint, WriteChargingCurrentSetpoint );
            } ) ?? Task.CompletedTask );
        }

        /// <summary>
        /// An undefined value such as 2 throws before anything is queued; because the method is
        /// async, the exception is carried by the returned task. The phase count is written as its
        /// number into one register, and the new state is reported only later by the five-second
        /// ReadNumberOfPhases poll.
        /// </summary>
        public async Task SwitchNumberOfPhases( SelectablePhases phases )
        {
            if( !Enum.IsDefined( typeof( SelectablePhases ), phases ) )
                throw new ArgumentOutOfRangeException( "phases", phases, $"Number of phases must either be {SelectablePhases.P1:D} or {SelectablePhases.P3:D}" );

            await ( _scheduler?.DoOnce( ( ) => {
                if( !_multiChargePointRegisterProvider.WriteMultipleRegisters( ClientId, ActiveHardwareLevelRegister, new ushort[ ] {
                    ( ushort ) phases
                } ) )
                {
                    _logger.Error( $"Can't switch number of phases to {phases:G}" );
                    return;
                }

                _logger.Info( $"Switch number of phases to {phases:G}" );
            } ) ?? Task.CompletedTask );
        }

        public void SetEnergyConsumptionTotal( EnergyValue value )
        {
            /* Not supported */
        }

        #endregion

        #region Private

        /// <summary>
        /// Writes the setpoint as a float across two registers, high word first on a little-endian
        /// host. For example, 16 A is 0x41800000, so the registers receive 0x4180 and then 0x0000.
        /// The cache is updated only after a successful write and inside the same lock, so the
        /// register value and the cached value change as one step. Returns false when the write
        /// fails.
        /// </summary>
        private bool WriteChargingCurrentSetpoint( CurrentValue setpoint )
        {
            var startingAddress = ChargingCurrentRegister;

            byte[] registryValue = BitConverter.GetBytes( ( float ) setpoint.AsAmpere );
            if( registryValue.Length != 4 )
            {
                _logger.Error( $"ChargingCurrent out of expected size of 4: {registryValue.Length}" );
                _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Write, Errors.FunctionSpecificErrors.ValueOutOfRange, startingAddress, true );
                return false;
            }

            lock( _lastChargingCurrentLock )
            {
                // Bytes 3 and 2 form the first register and bytes 1 and 0 the second, which puts
                // the high half of the float first.
                var registersToWrite = new ushort[ ] {
                    ( ushort ) (registryValue[ 3 ] << 8 | registryValue[ 2 ]),
                    ( ushort ) (registryValue[ 1 ] << 8 | registryValue[ 0 ])
                };

                if( !_multiChargePointRegisterProvider.WriteMultipleRegisters( ClientId, startingAddress, registersToWrite ) )
                {
                    _logger.Error( $"Can't set ChargingCurrent" );
                    return false;
                }

                _lastChargingCurrentRegisterValue = setpoint;
            }

            return true;
        }

        #endregion

        #endregion

        #region IChargePoint

        /// <summary>
        /// Adding or removing a handler throws NotSupportedException, so nothing may subscribe to
        /// this event on a socket.
        /// </summary>
        public event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            add => throw new NotSupportedException( );
            remove => throw new NotSupportedException( );
        }

        /// <summary>
        /// The polled events below are raised on every poll with the value just read, whether or
        /// not it changed. ChargingCurrentSetpointChanged is instead forwarded from the manager.
        /// </summary>
        public event EventHandler<StatusEventArgs> StatusChanged;
        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;
        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;
        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;

        /// <summary>
        /// Handlers must be attached before this call: the status, current/power and energy polls
        /// are added only when a matching handler exists now, and later subscriptions do not add
        /// them. The setpoint, valid-time and phase polls are always added. The status poll runs
        /// every second and the others every five seconds, with the valid-time check added through
        /// AddPrio.
        /// </summary>
        public void PrepareBeforeConnection( IScheduler scheduler )
        {
            _scheduler = scheduler;

            scheduler.Add( ReadChargingCurrentSetpoint, TimeSpan.FromSeconds( 5 ) );

            if( StatusChanged != null || ChargingStateChanged != null || CarConnectionChanged != null || InterruptionStateChanged != null )
                scheduler.Add( ReadChargePointStatus, TimeSpan.FromSeconds( 1 ) );

            if( ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null || ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null || ChargingPowerSumChanged != null || ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null )
                scheduler.Add( ReadCurrentRegisters, TimeSpan.FromSeconds( 5 ) );

            if( EnergyConsumptionTotalChanged != null )
                scheduler.Add( ReadEnergySumRegisters, TimeSpan.FromSeconds( 5 ) );

            scheduler.AddPrio( ReadCurrentSetpointValidTime, TimeSpan.FromSeconds( 5 ) );
            scheduler.Add( ReadNumberOfPhases, TimeSpan.FromSeconds( 5 ) );
        }

        /// <summary>
        /// Talks to the provider directly rather than through the scheduler. It throws when the
        /// setpoint registers can't be read; otherwise the write-back also fills the cached
        /// setpoint that the valid-time check needs.
        /// </summary>
        public void CheckChargePointAvailability( )
        {
            var value = ReadChargingCurrentSetpointValue( );
            if( value == null )
                throw new ComponentNotIdentifiableException( "Charge point not identifiable" );

            /* Write it back to sync it with the internal value */
            WriteChargingCurrentSetpoint( value );
        }

        /// <summary>
        /// Does nothing until a setpoint is cached. The two registers are joined with the first as
        /// the high word on a little-endian host, so 0x0000 and 0x000A give 10, and any value of 10
        /// or less rewrites the cached setpoint. Reading and rewriting both happen under the lock,
        /// so a newer setpoint cannot be written in between and then overwritten by the older
        /// cached one.
        /// </summary>
        private void ReadCurrentSetpointValidTime( )
        {
            lock( _lastChargingCurrentLock )
            {
                if( _lastChargingCurrentRegisterValue == null ) return;

                var registryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ChargingCurrentValidTimeRegister, 2, _multiChargePointRegisterProvider.HandleClientReadException );
                if( registryValue == null ) { _logger.Error( $"Can't read charging current valid time" ); return; }

                var value = new byte[ 4 ];
                Buffer.BlockCopy( BitConverter.GetBytes( registryValue[ 1 ] ), 0, value, 0, 2 );
                Buffer.BlockCopy( BitConverter.GetBytes( registryValue[ 0 ] ), 0, value, 2, 2 );

                if( BitConverter.ToUInt32( value, 0 ) <= 10 )
                    WriteChargingCurrentSetpoint( _lastChargingCurrentRegisterValue );
            }
        }

        /// <summary>
        /// An uncached two-register read that logs and returns null when the provider returns null.
        /// It neither takes the lock nor updates the cache.
        /// </summary>
        private CurrentValue ReadChargingCurrentSetpointValue( )
        {
            var registryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ChargingCurrentRegister, 2, _multiChargePointRegisterProvider.HandleClientReadException );
            if( registryValue == null ) { _logger.Error( $"Can't read charging current" ); return null; }

            return new Ampere( Helper.FromRegistryValueToFloat( registryValue ) );
        }

        /// <summary>
        /// The manager gets a read delegate that also refreshes the cache under the lock, along
        /// with the write routine. A failed read returns null and leaves the cache unchanged.
        /// </summary>
        private void ReadChargingCurrentSetpoint( )
        {
            _setpointZeroCurrentManager.ReadChargingCurrentSetpoint( ( ) => {
                lock( _lastChargingCurrentLock )
                {
                    var setpoint = ReadChargingCurrentSetpointValue( );
                    if( setpoint == null ) return null;

                    _lastChargingCurrentRegisterValue = setpoint;
                    return setpoint;
                }
            }, WriteChargingCurrentSetpoint );
        }

        /// <summary>
        /// Four full register values are matched first. Any other value is classified by its high
        /// byte taken as a character, so for 'A', 'E' and 'F' the low byte is ignored. Any other
        /// high byte gives Illegal with a null connection, which the caller treats as a parse
        /// error. 'F' gives Unknown rather than null, so it clears the parse error but raises no
        /// car connection event.
        /// </summary>
        private Tuple<ChargePointStatus, CarConnection?> ParseChargePointStatusRegister( ushort chargePointStatusRegister )
        {
            switch( chargePointStatusRegister )
            {
                case 0x4231: /* B1 */
                case 0x4232: /* B2 */
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.PluggedIn, CarConnection.Connected );

                case 0x4331: /* C1 */
                case 0x4431: /* D1 */
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.Interrupted, CarConnection.Connected );

                case 0x4332: /* C2 */
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.Charging, CarConnection.Connected );

                case 0x4432: /* D2 */
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.ChargingAndVentilation, CarConnection.Connected );
            }

            var chargePointStatusModeValue = ( char ) ( ( chargePointStatusRegister & 0xFF00 ) >> 8 );
            switch( chargePointStatusModeValue )
            {
                case 'A':
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.Available, CarConnection.Disconnected );

                case 'E':
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.NotAvailable, CarConnection.Disconnected );

                case 'F':
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.Error, CarConnection.Unknown );

                default:
                    /* Invalid state */
                    _logger.Error( $"Invalid state: {ConverterExtensions.ToHexString( chargePointStatusRegister, false )} -> 0x{( int ) chargePointStatusModeValue:X}" );
                    return new Tuple<ChargePointStatus, CarConnection?>( ChargePointStatus.Illegal, null );
            }
        }

        /// <summary>
        /// Reads five registers from the status address but uses only the first. A parsed
        /// connection clears the parse error and a null one reports ValueOutOfRange. The connection
        /// event fires only for Connected or Disconnected, and the interruption state raised here
        /// comes from the manager, not from the device.
        /// </summary>
        private void ReadChargePointStatus( )
        {
            var registryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, Mode3StateRegister, 5, _multiChargePointRegisterProvider.HandleClientReadException );
            if( registryValue == null ) return;

            // Mode3 state
            var state = ParseChargePointStatusRegister( registryValue[ 0 ] );

            if( state.Item2.HasValue )
            {
                _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Parse, Errors.FunctionSpecificErrors.NoError, Mode3StateRegister, true );

                if( state.Item2.Value != CarConnection.Unknown )
                {
                    OnCarConnectionChanged( new CarConnectionEventArgs( state.Item2.Value ) );
                }
            }
            else
            {
                _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Parse, Errors.FunctionSpecificErrors.ValueOutOfRange, Mode3StateRegister, true );
            }

            OnInterruptionStateChanged( new InterruptionStateEventArgs( _setpointZeroCurrentManager.InterruptionState ) );

            var status = state.Item1;
            OnStatusChanged( new StatusEventArgs( status ) );

            /* Charging state */
            var chargingState = status >= ChargePointStatus.Charging && status < ChargePointStatus.Interrupted;
            // By enum order, Charging, ChargingWithReducedCurrent and ChargingAndVentilation count
            // as started; Interrupted and every status before Charging count as stopped.
            OnChargingStateChanged( new OperatingStateEventArgs( chargingState ? OperatingState.Started : OperatingState.Stopped ) );

            // An Error status turns the charger-specific error on, and any other status, Illegal
            // included, turns it off.
            _multiChargePointRegisterProvider.HandleClientChargerSpecificError( ClientId, status == ChargePointStatus.Error ? ComponentSpecificErrorState.Active : ComponentSpecificErrorState.Inactive );
        }

        /// <summary>
        /// Reads three phase-current floats from six registers and the total power from two. If the
        /// current read fails, nothing is raised; if only the power read fails, the current events
        /// are still raised.
        /// </summary>
        private void ReadCurrentRegisters( )
        {
            // Measurements
            var currentRegistryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ChargingCurrentL1Register, 6, _multiChargePointRegisterProvider.HandleClientReadException );
            var powerRegistryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ChargingPowerTotalRegister, 2, _multiChargePointRegisterProvider.HandleClientReadException );
            if( currentRegistryValue == null ) return;

            CurrentValue[ ] currents = {
                new Ampere( Helper.FromRegistryValueToFloat( new ushort[ ] {
                    currentRegistryValue[ 0 ],
                    currentRegistryValue[ 1 ]
                } ) ),
                new Ampere( Helper.FromRegistryValueToFloat( new ushort[ ] {
                    currentRegistryValue[ 2 ],
                    currentRegistryValue[ 3 ]
                } ) ),
                new Ampere( Helper.FromRegistryValueToFloat( new ushort[ ] {
                    currentRegistryValue[ 4 ],
                    currentRegistryValue[ 5 ]
                } ) )
            };

            var currentMaxValue = currents.Max( );
            OnChargingCurrentHighestPhaseValueChanged( new CurrentEventArgs( currentMaxValue ) );

            OnChargingCurrentL1Changed( new CurrentEventArgs( currents[ 0 ] ) );
            OnChargingCurrentL2Changed( new CurrentEventArgs( currents[ 1 ] ) );
            OnChargingCurrentL3Changed( new CurrentEventArgs( currents[ 2 ] ) );

            // The sum skips NaN phases and starts at zero, so 10 A, NaN and 6 A sum to 16 A.
            var currentSumValue = currents.Where( currentValue => !currentValue.IsNaN ).Aggregate( CurrentValue.CurrentZero, ( current, currentValue ) => current + currentValue );
            OnChargingCurrentSumChanged( new CurrentEventArgs( currentSumValue ) );

            if( powerRegistryValue != null )
            {
                // Total power is split by each phase's share of the current sum: with 10, 10 and 0
                // A and 4600 W, the phases get 2300, 2300 and 0 W. A zero current sum makes every
                // share 0, so each phase reports 0 W while the total is still raised as read.
                var currentShares = Array.ConvertAll( currents, current => ( currentSumValue.AsAmpere == 0 ) ? 0.0 : current.AsAmpere / currentSumValue.AsAmpere );

                var powerSumWatt = Helper.FromRegistryValueToFloat( powerRegistryValue );
                PowerValue powerSumValue = new Watt( powerSumWatt );

                var powerValues = Array.ConvertAll( currentShares, share => new Watt( powerSumWatt * share ) );

                OnChargingPowerSumChanged( new PowerEventArgs( powerSumValue ) );
                OnChargingPowerL1Changed( new PowerEventArgs( powerValues[ 0 ] ) );
                OnChargingPowerL2Changed( new PowerEventArgs( powerValues[ 1 ] ) );
                OnChargingPowerL3Changed( new PowerEventArgs( powerValues[ 2 ] ) );
            }
        }

        private void ReadEnergySumRegisters( )
        {
            // Four registers are converted into one double, interpreted as watt-hours.
            var energyRegistryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ChargingEnergyTotalRegister, 4, _multiChargePointRegisterProvider.HandleClientReadException );
            if( energyRegistryValue == null ) return;

            EnergyValue energySumValue = new WattHour( Helper.FromRegistryValueToDouble( energyRegistryValue ) );

            OnEnergyConsumptionTotalChanged( new EnergyEventArgs( energySumValue ) );
        }

        /// <summary>
        /// Accepts only the register values 1 and 3, which clear the parse error and are raised as
        /// P1 or P3. Any other value, such as 2, reports ValueOutOfRange and raises nothing.
        /// </summary>
        private void ReadNumberOfPhases( )
        {
            var registryValue = _multiChargePointRegisterProvider.ReadHoldingRegisters( ClientId, ActiveHardwareLevelRegister, 1, _multiChargePointRegisterProvider.HandleClientReadException );

            if( registryValue == null ) return;

            if( Enum.IsDefined( typeof( SelectablePhases ), registryValue[ 0 ] ) )
            {
                _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Parse, Errors.FunctionSpecificErrors.NoError, ActiveHardwareLevelRegister, false );
                var selectablePhases = ( SelectablePhases ) registryValue[ 0 ];
                OnNumberOfPhasesChanged( new NumberOfSelectablePhasesEventArgs( selectablePhases == SelectablePhases.P1 ? SelectablePhasesState.P1 : SelectablePhasesState.P3 ) );
                return;
            }

            _multiChargePointRegisterProvider.HandleClientChargerError( ClientId, ErrorToOperationRelationship.Parse, Errors.FunctionSpecificErrors.ValueOutOfRange, ActiveHardwareLevelRegister, true );
        }

        #endregion

        #region Events

        #region Protected

        /// <summary>
        /// These raisers invoke their event only when handlers exist, synchronously within the poll
        /// or call that triggered them.
        /// </summary>
        protected virtual void OnStatusChanged( StatusEventArgs e )
        {
            StatusChanged?.Invoke( this, e );
        }

        protected virtual void OnCarConnectionChanged( CarConnectionEventArgs e )
        {
            CarConnectionChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingStateChanged( OperatingStateEventArgs e )
        {
            ChargingStateChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingCompletedStateChanged( ChargingCompletedStateEventArgs e )
        {
            ChargingCompletedStateChanged?.Invoke( this, e );
        }

        protected virtual void OnInterruptionStateChanged( InterruptionStateEventArgs e )
        {
            InterruptionStateChanged?.Invoke( this, e );
        }

        /// <summary>
        /// Handles the manager's setpoint event and re-raises it with this socket as the sender.
        /// </summary>
        protected virtual void OnChargingCurrentSetpointChanged( object sender, CurrentEventArgs e )
        {
            ChargingCurrentSetpointChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingCurrentSumChanged( CurrentEventArgs e )
        {
            ChargingCurrentSumChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingCurrentHighestPhaseValueChanged( CurrentEventArgs e )
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingCurrentL1Changed( CurrentEventArgs e )
        {
            ChargingCurrentL1Changed?.Invoke( this, e );
        }

        protected virtual void OnChargingCurrentL2Changed( CurrentEventArgs e )
        {
            ChargingCurrentL2Changed?.Invoke( this, e );
        }

        protected virtual void OnChargingCurrentL3Changed( CurrentEventArgs e )
        {
            ChargingCurrentL3Changed?.Invoke( this, e );
        }

        protected virtual void OnChargingPowerSumChanged( PowerEventArgs e )
        {
            ChargingPowerSumChanged?.Invoke( this, e );
        }

        protected virtual void OnChargingPowerL1Changed( PowerEventArgs e )
        {
            ChargingPowerL1Changed?.Invoke( this, e );
        }

        protected virtual void OnChargingPowerL2Changed( PowerEventArgs e )
        {
            ChargingPowerL2Changed?.Invoke( this, e );
        }

        protected virtual void OnChargingPowerL3Changed( PowerEventArgs e )
        {
            ChargingPowerL3Changed?.Invoke( this, e );
        }

        protected virtual void OnEnergyConsumptionTotalChanged( EnergyEventArgs e )
        {
            EnergyConsumptionTotalChanged?.Invoke( this, e );
        }

        protected virtual void OnNumberOfPhasesChanged( NumberOfSelectablePhasesEventArgs e )
        {
            NumberOfPhasesChanged?.Invoke( this, e );
        }

        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Removes the manager subscription made in the constructor and drops the provider and
        /// logger references.
        /// </summary>
        public void Dispose( )
        {
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged -= OnChargingCurrentSetpointChanged;

            _multiChargePointRegisterProvider = null;

            _logger = null;
        }

        #endregion
    }
}
