namespace HardwareComponents
{
    /// <summary>
    /// The values are the Modbus read function codes for each register type.
    /// </summary>
    public enum ModbusRegisterType
    {
        InputRegister = 4, //     : Input Registers (16-bit, read-only)
        HoldingRegister = 3,//     : Holding Registers (16-bit, read-write)
    }
}
