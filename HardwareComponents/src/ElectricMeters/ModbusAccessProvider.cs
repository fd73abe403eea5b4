using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using System;

namespace HardwareComponents.ElectricMeters
{
    /// <summary>
    /// This class handles the access to modbus, by TCP or serial port, depending on parameter used when instancing the object.
    /// It makes the code handling the access to modbus thanks to this class unaware of the type of communication performed.
    /// </summary>
    public class ModbusAccessProvider
    {
        /// <summary>
        /// Exactly one of these two fields is set, each constructor fills only its own, so the
        /// non-null field alone decides whether access goes over TCP or serial.
        /// </summary>
        private readonly ModbusIpSettings _ModbusIPDeviceConfig;
        private readonly ModbusSerialSettings _serialConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModbusAccessProvider"/> class.
        /// </summary>
        /// <param name="ModbusIPDeviceConfig">The modbus ip device configuration.</param>
        /// <exception cref="ArgumentNullException">ModbusIPDeviceConfig</exception>
        public ModbusAccessProvider(ModbusIpSettings ModbusIPDeviceConfig)
        {
            // A null argument is rejected here, because a null TCP config would otherwise silently
            // turn this provider into a serial one with no serial settings either.
            _ModbusIPDeviceConfig = ModbusIPDeviceConfig ?? throw new ArgumentNullException(nameof(ModbusIPDeviceConfig));
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ModbusAccessProvider"/> class.
        /// </summary>
        /// <param name="serialConfig">The serial configuration.</param>
        /// <exception cref="ArgumentNullException">serialConfig</exception>
        public ModbusAccessProvider(ModbusSerialSettings serialConfig)
        {
            _serialConfig = serialConfig ?? throw new ArgumentNullException(nameof(serialConfig));
        }
        /// <summary>
        /// Gets a value indicating whether this instance is modbus tcp.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is modbus tcp; otherwise, <c>false</c>.
        /// </value>
        public bool IsModbusTcp => _ModbusIPDeviceConfig != null;
        /// <summary>
        /// Gets the modbus master.
        /// </summary>
        /// <param name="commManager">The comm manager.</param>
        /// <returns></returns>
        public ISecureModbusMaster GetModbusMaster(IModbusCommunicationManager commManager)
        {
            // The branch keys off the TCP config only, so any provider built with serial settings
            // always takes the RTU path.
            if (_ModbusIPDeviceConfig == null)
            {
                return commManager.GetModbusRtu(_serialConfig);
            }
            else
            {
                return commManager.CreateModbusIP(_ModbusIPDeviceConfig);
            }
        }
    }
}
