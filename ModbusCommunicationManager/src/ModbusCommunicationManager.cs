/*
 * Builds SecureModbusMaster instances for Modbus over TCP and over a serial line, using injected
 * creators for the transport adapters. Each IP call yields a new master whose creation lambda
 * connects a fresh TCP adapter, while serial calls share one master held in a field, created on
 * the first RTU or ASCII request, with its line settings recorded so later requests can be
 * compared against them. The creation lambdas are kept by SecureModbusMaster and run again
 * whenever it re-creates a master, so they must be repeatable. Disposing the manager disposes the
 * shared serial master.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using log4net;
using Modbus.Device;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager
{
    public class ModbusCommunicationManager : IModbusCommunicationManager
    {
        /// <summary>
        /// Used both as the TCP adapter's connect and socket timeout and as the read and write
        /// timeout of IP master transports.
        /// </summary>
        private static readonly TimeSpan CommunicationTimeoutIP = TimeSpan.FromMilliseconds(1500);
        private static readonly TimeSpan CommunicationTimeoutSerial = TimeSpan.FromMilliseconds(2000);
        /// <summary>
        /// Default retry count on every transport; SecureModbusMaster.WithRetries can override it
        /// for a block of calls.
        /// </summary>
        private const int RETRIES = 2;
        private const uint MAX_TRANSACTION_ID_DIFF = 3;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ModbusCommunicationManager).FullName);
        private readonly SerialPortCreator _serialPortCreator;
        private readonly TcpClientCreator _tcpClientCreator;

        /// <summary>
        /// Creators are stored as given and are invoked only inside the master creation lambdas, at
        /// construction and on re-creation.
        /// </summary>
        public ModbusCommunicationManager(SerialPortCreator serialPortCreator, TcpClientCreator tcpClientCreator)
        {
            _serialPortCreator = serialPortCreator;
            _tcpClientCreator = tcpClientCreator;
        }

        /// <summary>
        /// Returns a new, independent master per call; its constructor runs the lambda at once, so
        /// connection failures surface here, and autoRecreateOnError stays false, so timeouts never
        /// trigger re-creation for IP masters.
        /// </summary>
        public ISecureModbusMaster CreateModbusIP(ModbusIpSettings modbusIpSettings)
        {
            return new SecureModbusMaster(modbusIpSettings.ModbusEndPoint.ToString(), () =>
            {
                try
                {
                    // ReleaseAble disposes the adapter if anything before Release throws, such as
                    // a connect timeout, so a failed attempt does not leave the socket open.
                    using (var tcpClient = new ReleaseAble<ITcpClientAdapter>(_tcpClientCreator.Invoke(modbusIpSettings.ModbusEndPoint.AddressFamily, CommunicationTimeoutIP)))
                    {
                        // Connect throws TimeoutException both for a timeout and for a refused
                        // connection.
                        tcpClient.Obj.Connect(modbusIpSettings);

                        // Options are set after connecting; NoDelay sends each request frame
                        // immediately instead of waiting to coalesce small writes.
                        tcpClient.Obj.NoDelay = true;
                        tcpClient.Obj.SendBufferSize = 1024;
                        tcpClient.Obj.ReceiveBufferSize = 8192;

                        // Release hands ownership of the adapter to the master, so the end of the
                        // using block no longer disposes it.
                        IModbusMaster modbusIPMaster = ModbusIpMaster.CreateIp(tcpClient.Release());

                        modbusIPMaster.Transport.SlaveBusyUsesRetryCount = modbusIpSettings.SlaveBusyRetryCount;
                        modbusIPMaster.Transport.Retries = RETRIES;
                        modbusIPMaster.Transport.ReadTimeout = (int)CommunicationTimeoutIP.TotalMilliseconds;
                        modbusIPMaster.Transport.WriteTimeout = (int)CommunicationTimeoutIP.TotalMilliseconds;
                        modbusIPMaster.Transport.RetryOnOldResponseThreshold = MAX_TRANSACTION_ID_DIFF;

                        return modbusIPMaster;
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts are expected when a device is unreachable and are rethrown without
                    // an error log; every exception is rethrown unchanged.
                    if (!(ex is TimeoutException))
                    {
                        Logger.Error($"Failed to Create ModbusIpMaster. Exception: {ex.Message}");
                    }

                    throw;
                }
            });
        }

        /// <summary>
        /// Creates the shared serial master on first use; later calls return it only if the
        /// requested protocol and line settings match those recorded at creation, otherwise they
        /// throw WrongChargePointConfigException. Serial masters enable autoRecreateOnError, so
        /// repeated timeouts rebuild both port and master through this lambda.
        /// </summary>
        public ISecureModbusMaster GetModbusRtu(ModbusSerialSettings serialSettings)
        {
            //We purposely allow just one master per SerialPort (not per portname).
            if (_modbusSerialMaster == null)
            {
                // The constructor runs the lambda immediately; if it throws, the field stays null
                // and the next call tries creation again.
                _modbusSerialMaster = new SecureModbusMaster(
                    $"{ModbusType.RTU:G}",
                    () =>
                    {
                        IModbusMaster modbusSerialMaster;
                        try
                        {
                            using (var serialPort = new ReleaseAble<ISerialPortAdapter>(_serialPortCreator.Invoke(serialSettings)))
                            {
                                serialPort.Obj.Open();
                                // If Open did not throw but the port is still closed, the lambda
                                // returns null and the using block disposes the port; a
                                // SecureModbusMaster built this way holds no master and tries
                                // re-creation on its next call.
                                if (!serialPort.Obj.IsOpen)
                                {
                                    Logger.Error("Can't open serial port");
                                    return null;
                                }

                                //Create Master-Object for given serial port
                                modbusSerialMaster = ModbusSerialMaster.CreateRtu(serialPort.Release());
                            }

                            modbusSerialMaster.Transport.SlaveBusyUsesRetryCount = serialSettings.SlaveBusyRetryCount;
                            modbusSerialMaster.Transport.Retries = RETRIES;
                            modbusSerialMaster.Transport.ReadTimeout = (int)CommunicationTimeoutSerial.TotalMilliseconds;
                            modbusSerialMaster.Transport.WriteTimeout =
                                (int)CommunicationTimeoutSerial.TotalMilliseconds;
                            modbusSerialMaster.Transport.RetryOnOldResponseThreshold = MAX_TRANSACTION_ID_DIFF;

                            // Recorded only after a master exists, so CheckSerialSettings compares
                            // against settings actually in use; a re-creation writes the same
                            // captured values again.
                            _currentSerialType = ModbusType.RTU;
                            _currentBaudrate = serialSettings.Baudrate;
                            _currentParity = serialSettings.Parity;
                            _currentDataBits = serialSettings.DataBits;
                            _currentStopBits = serialSettings.StopBits;

                            return modbusSerialMaster;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Failed to Create ModbusSerialMaster. Exception: {ex.Message}");
                            // Any failure, a timeout included, is wrapped so callers see one
                            // exception type for a serial port that cannot be set up.
                            throw new EChargeSerialPortDefectException(
                                $"Failed to Create ModbusSerialMaster.", ex);
                        }
                    }, true);

                return _modbusSerialMaster;
            }

            // CheckSerialSettings returns true on any mismatch, so true means reject. Example: a
            // master created for RTU at 9600 baud, then a request for RTU at 19200, logs a baud
            // rate mismatch and throws.
            if (CheckSerialSettings(serialSettings, ModbusType.RTU))
                //There are configurations which use a shared serial master which is wrong if serial settings are not the same
                throw new WrongChargePointConfigException("Serial settings or protocol mismatch.");

            // Matching requests receive the same object, whose lock serializes all callers' access
            // to the one port.
            return _modbusSerialMaster;
        }

        /// <summary>
        /// Same flow as GetModbusRtu but builds an ASCII master; both methods share one field, so
        /// an ASCII request after an RTU master exists fails the protocol check, and the reverse.
        /// </summary>
        public ISecureModbusMaster GetModbusAscii(ModbusSerialSettings serialSettings)
        {
            //We purposely allow just one master per SerialPort (not per portname).
            if (_modbusSerialMaster == null)
            {
                _modbusSerialMaster = new SecureModbusMaster(
                    $"{ModbusType.ASCII:G}",
                    () =>
                    {
                        IModbusMaster modbusSerialMaster;
                        try
                        {
                            using (var serialPort = new ReleaseAble<ISerialPortAdapter>(_serialPortCreator.Invoke(serialSettings)))
                            {
                                serialPort.Obj.Open();
                                if (!serialPort.Obj.IsOpen)
                                {
                                    Logger.Error("Can't open serial port");
                                    return null;
                                }

                                //Create Master-Object for given serial port
                                modbusSerialMaster = ModbusSerialMaster.CreateAscii(serialPort.Release());
                            }

                            modbusSerialMaster.Transport.SlaveBusyUsesRetryCount = serialSettings.SlaveBusyRetryCount;
                            modbusSerialMaster.Transport.Retries = RETRIES;
                            modbusSerialMaster.Transport.ReadTimeout = (int)CommunicationTimeoutSerial.TotalMilliseconds;
                            modbusSerialMaster.Transport.WriteTimeout =
                                (int)CommunicationTimeoutSerial.TotalMilliseconds;
                            modbusSerialMaster.Transport.RetryOnOldResponseThreshold = MAX_TRANSACTION_ID_DIFF;

                            _currentSerialType = ModbusType.ASCII;
                            _currentBaudrate = serialSettings.Baudrate;
                            _currentParity = serialSettings.Parity;
                            _currentDataBits = serialSettings.DataBits;
                            _currentStopBits = serialSettings.StopBits;

                            return modbusSerialMaster;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Failed to Create ModbusSerialMaster. Exception: {ex.Message}");
                            throw new EChargeSerialPortDefectException(
                                $"Failed to Create ModbusSerialMaster.", ex);
                        }
                    }, true);

                return _modbusSerialMaster;
            }

            if (CheckSerialSettings(serialSettings, ModbusType.ASCII))
                //There are configurations which use a shared serial master which is wrong if serial settings are not the same
                throw new WrongChargePointConfigException("Serial settings or protocol mismatch.");
            return _modbusSerialMaster;
        }

        /// <summary>
        /// Compares the requested protocol and line settings with those recorded for the shared
        /// master, logging every mismatch rather than stopping at the first, and returns true when
        /// at least one differs.
        /// </summary>
        private bool CheckSerialSettings(ModbusSerialSettings serialSettings, ModbusType expectedModbusType)
        {
            var retVal = false;
            if (!_currentSerialType.Equals(expectedModbusType))
            {
                Logger.Error($"Protocol mismatch. Already using {_currentSerialType}.");
                retVal = true;
            }

            if (_currentBaudrate != serialSettings.Baudrate)
            {
                Logger.Error($"Baud rate mismatch. Already using {_currentBaudrate}");
                retVal = true;
            }

            if (_currentParity != serialSettings.Parity)
            {
                Logger.Error($"Parity mismatch. Already using {_currentParity}");
                retVal = true;
            }

            if (_currentDataBits != serialSettings.DataBits)
            {
                Logger.Error($"Data bits mismatch. Already using {_currentDataBits}");
                retVal = true;
            }

            if (_currentStopBits != serialSettings.StopBits)
            {
                Logger.Error($"Stop bits mismatch. Already using {_currentStopBits}");
                retVal = true;
            }

            return retVal;
        }

        #region IDisposable Support

        /// <summary>
        /// Shared by RTU and ASCII requests; the fields below are set by its creation lambda once a
        /// master has been built.
        /// </summary>
        private ISecureModbusMaster _modbusSerialMaster;
        private bool _disposedValue; // To detect redundant calls
        private ModbusType _currentSerialType;
        private Parity _currentParity;
        private StopBits _currentStopBits;
        private int _currentDataBits;
        private SupportedBaudrates _currentBaudrate;

        /// <summary>
        /// The flag makes a second call a no-op; the serial master is disposed and cleared only on
        /// the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _modbusSerialMaster?.Dispose();
                    _modbusSerialMaster = null;
                }

                _disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
