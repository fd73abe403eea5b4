/*
 * Wraps an IModbusMaster so every Modbus call runs under one lock and timeouts are counted; with
 * auto re-creation enabled, five consecutive timeouts make it dispose the master and build a new
 * one through the supplied creator. Each public read or write goes through WithLockAndErrorCheck,
 * which also rebuilds a missing master before the call and resets the count after a success.
 * WithRetries holds the same lock across a block of calls, swaps the transport retry count and
 * defers the timeout check until its returned object is disposed, which DoSomethingOnDispose
 * carries out.
 */
using System;
using System.Threading;
using log4net;
using Modbus;
using Modbus.Device;

namespace ModbusCommunicationManager
{
    public class SecureModbusMaster : ISecureModbusMaster
    {
        /// <summary>
        /// Must return a configured master or throw; null is accepted at construction but makes
        /// every later re-creation throw.
        /// </summary>
        public delegate IModbusMaster MasterCreator();

        /// <summary>
        /// Consecutive timeouts that trigger re-creation, counted only when auto re-creation is
        /// enabled.
        /// </summary>
        private const uint MAX_ERROR_COUNT = 5;
        private IModbusMaster _master;
        private readonly bool _autoRecreateOnError;
        private bool _withRetryActive;
        private readonly MasterCreator _masterCreator;

        /// <summary>
        /// Runs the creator at once, so a creator exception propagates out of the constructor;
        /// LoggerName is appended to the logger name, for example the endpoint string or RTU.
        /// </summary>
        public SecureModbusMaster(string LoggerName, MasterCreator masterCreator, bool autoRecreateOnError = false)
        {
            Logger = LogManager.GetLogger(typeof(SecureModbusMaster).FullName + "[" + LoggerName + "]");
            _autoRecreateOnError = autoRecreateOnError;
            _masterCreator = masterCreator;
            _master = _masterCreator();
        }

        private ILog Logger { get; }
        private uint _errorCount = 0;
        private readonly object _masterLock = new object();

        private void ResetErrorCount()
        {
            _errorCount = 0;
        }

        /// <summary>
        /// Counting is off without auto re-creation, so the threshold is never reached and timeouts
        /// never rebuild the master.
        /// </summary>
        private void IncrementErrorCount()
        {
            if (!_autoRecreateOnError) return;
            _errorCount++;
        }

        /// <summary>
        /// Called after each timeout outside WithRetries, or once when a WithRetries block ends.
        /// Example: the fifth consecutive timeout raises the count to 5, which meets the threshold
        /// and rebuilds the master.
        /// </summary>
        private void CheckAndHandleErrorCount()
        {
            if (_errorCount >= MAX_ERROR_COUNT)
                //Something wrong with communication with the modbus master
                try
                {
                    Logger.Error($"{_errorCount} Timeouts occured. Trying to re-create the modbus master.");
                    ReCreateMaster();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Re-creation of modbus master failed: {ex.Message}");
                    // Reached when the creator throws or returns null; _master is then null, so
                    // the next call tries re-creation again.
                    throw new EChargeSerialPortDefectException($"Failed to create ModbusSerialMaster.", ex);
                }
        }

        private void ReCreateMaster()
        {
            // Disposing first releases the old transport before the creator opens a new one;
            // clearing the field means a throwing creator leaves null rather than a disposed
            // master.
            _master?.Dispose();
            _master = null;
            _master = _masterCreator();
            if (_master == null) throw new Exception("Re-creation of master produced null");
            ResetErrorCount();
        }

        /// <summary>
        /// Holds the lock from this call until the returned object is disposed; Monitor is
        /// thread-affine, so Dispose must run on the same thread, and until it runs every other
        /// caller blocks.
        /// </summary>
        public IDisposable WithRetries(int retryCount)
        {
            Monitor.Enter(_masterLock);
            _withRetryActive = true;
            Action resetRetries = null;
            // With no master, retries are left alone and disposal only clears the flag, checks
            // errors and releases the lock.
            if (_master != null)
            {
                var old = _master.Transport.Retries;
                _master.Transport.Retries = retryCount;
                // _master is read when the lambda runs, so the saved value goes to whichever
                // master is current at dispose time.
                resetRetries = () => { _master.Transport.Retries = old; };
            }

            return new DoSomethingOnDispose(() =>
            {
                try
                {
                    resetRetries?.Invoke();
                    _withRetryActive = false;
                    // Runs after the retries are restored; if re-creation throws here, the finally
                    // still releases the lock.
                    CheckAndHandleErrorCount();
                }
                finally
                {
                    Monitor.Exit(_masterLock);
                }
            });
        }

        /// <summary>
        /// manages error shutdown 
        /// </summary>
        private T WithLockAndErrorCheck<T>(Func<IModbusMaster, T> func)
        {
            T retVal;
            lock (_masterLock)
            {
                // A null master comes from a failed re-creation or a creator that returned null;
                // rebuilding is attempted before each call until it succeeds.
                if (_master == null)
                    //Maybe it failed recreating the master
                    try
                    {
                        ReCreateMaster();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Re-creation of modbus master failed: {ex.Message}");
                        // Wrapped as TimeoutException so callers, and ModbusErrorHelper, treat an
                        // unavailable master like a communication timeout.
                        throw new TimeoutException(ex.Message, ex);
                    }

                try
                {
                    retVal = func(_master);
                    // Any success clears the count, so only consecutive timeouts reach the
                    // threshold.
                    ResetErrorCount();
                }
                catch (TimeoutException)
                {
                    // Only TimeoutException is counted; other exceptions pass through without
                    // changing the count.
                    IncrementErrorCount();

                    //with retry active only check in blocks while without only stepwise
                    if (!_withRetryActive)
                        CheckAndHandleErrorCount();
                    // The original timeout is rethrown even after a successful re-creation; if
                    // re-creation fails, EChargeSerialPortDefectException replaces it.
                    throw;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Adapts void operations to the generic overload by returning a null result.
        /// </summary>
        private void WithLockAndErrorCheck(Action<IModbusMaster> func)
        {
            WithLockAndErrorCheck(m =>
            {
                func(m);
                return (object)null;
            });
        }

        public void Dispose()
        {
            // Taking the lock makes disposal wait for a call in progress to finish.
            lock (_masterLock)
            {
                _master?.Dispose();
            }
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return WithLockAndErrorCheck(m => m.ReadCoils(slaveAddress, startAddress, numberOfPoints));
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return WithLockAndErrorCheck(m => m.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints));
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return WithLockAndErrorCheck(m => m.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints));
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return WithLockAndErrorCheck(m => m.ReadInputs(slaveAddress, startAddress, numberOfPoints));
        }

        public ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress,
            ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] writeData)
        {
            return WithLockAndErrorCheck(m => m.ReadWriteMultipleRegisters(slaveAddress, startReadAddress,
                numberOfPointsToRead, startWriteAddress, writeData));
        }

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            WithLockAndErrorCheck(m => m.WriteMultipleCoils(slaveAddress, startAddress, data));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            WithLockAndErrorCheck(m => m.WriteMultipleRegisters(slaveAddress, startAddress, data));
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            WithLockAndErrorCheck(m => m.WriteSingleCoil(slaveAddress, coilAddress, value));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            WithLockAndErrorCheck(m => m.WriteSingleRegister(slaveAddress, registerAddress, value));
        }
    }

    /// <summary>
    /// Runs the action on every Dispose call, so disposing twice runs it twice; WithRetries expects
    /// exactly one call to release its lock.
    /// </summary>
    internal class DoSomethingOnDispose : IDisposable
    {
        private readonly Action _do;

        public DoSomethingOnDispose(Action doThis)
        {
            _do = doThis;
        }

        public void Dispose()
        {
            _do();
        }
    }
}
