using System;
using HardwareComponentsShared;
using HardwareComponentsShared.Interfaces.Decoders;
using UnitValues;

namespace HardwareComponents.ElectricMeters
{
    /// <summary>
    /// This structure groups all configurations for current, power and energy registers, and also communications errors.
    /// </summary>
    /// <remarks>
    /// This structure has been defined to ease the unit test performed during the meter factories runs and the correct creation of the electric meter depending on these values (that are parsed from the XML file)
    /// </remarks>
    public readonly struct RegistersConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegistersConfiguration"/> struct.
        /// </summary>
        /// <param name="currentConfig">The current configuration.</param>
        /// <param name="powerConfig">The power configuration.</param>
        /// <param name="energyConfig">The energy configuration.</param>
        /// <param name="errorConfig">The error configuration.</param>
        public RegistersConfiguration(
            RegistersConfiguration<CurrentValue>? currentConfig,
            RegistersConfiguration<PowerValue>? powerConfig,
            RegistersConfiguration<EnergyValue>? energyConfig,
            RegisterConfigurationError? errorConfig )
        {
            // Any of the four groups may be null, meaning the meter exposes no such registers;
            // consumers must check each one before use.
            CurrentRegisterConfig = currentConfig;
            PowerRegisterConfig = powerConfig;
            EnergyRegisterConfig = energyConfig;
            ErrorRegisterConfig = errorConfig;
        }
        /// <summary>
        /// Current register configuration
        /// </summary>
        public RegistersConfiguration<CurrentValue>? CurrentRegisterConfig { get; }
        /// <summary>
        /// Power register configuration
        /// </summary>
        public RegistersConfiguration<PowerValue>? PowerRegisterConfig { get; }
        /// <summary>
        /// Energy register configuration
        /// </summary>
        public RegistersConfiguration<EnergyValue>? EnergyRegisterConfig { get; }
        /// <summary>
        /// Communications error register configuration
        /// </summary>
        public RegisterConfigurationError? ErrorRegisterConfig { get; }
        /// <summary>
        /// The separators are mixed, a semicolon after Current and commas after the rest, so
        /// anything parsing this text must not assume one delimiter.
        /// </summary>
        public override string ToString()
        {
            return
                $"Current: {NullOrString(CurrentRegisterConfig)}; " +
                $"Power: {NullOrString(PowerRegisterConfig)}, " +
                $"Energy: {NullOrString(EnergyRegisterConfig)}, " +
                $"Error: {NullOrString(ErrorRegisterConfig)}";
        }

        /// <summary>
        /// Boxing an empty nullable struct yields null, so a missing group prints as "&lt;null&gt;"
        /// rather than throwing.
        /// </summary>
        private static string NullOrString(object nullable)
        {
            return nullable?.ToString() ?? "<null>";
        }
    }
    /// <summary>
    /// This structure groups the configuration for the error register.
    /// </summary>
    /// <remarks>
    /// This structure has been defined to ease the unit test performed during the meter factories runs and the correct creation of the electric meter depending on these values (that are parsed from the XML file)
    /// </remarks>
    public readonly struct RegisterConfigurationError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegisterConfigurationError"/> struct.
        /// </summary>
        /// <param name="errorRegister">The error register.</param>
        /// <param name="registerType">Type of the register.</param>
        /// <param name="decoder">The decoder.</param>
        /// <param name="errorActiveStartValue">The error active start value.</param>
        public RegisterConfigurationError(ushort errorRegister, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder, double errorActiveStartValue)
        {
            // Decoder is stored without a null check, so a null decoder only fails later, for
            // example in ToString.
            RegisterType = registerType;
            ErrorRegister = errorRegister;
            // The error is active when the decoded value is greater than or equal to this
            // threshold; with a threshold of 1, a read of 0 means no error and 1 or more means
            // error.
            ErrorActiveStartValue = errorActiveStartValue;
            Decoder = decoder;
        }
        /// <summary>
        /// This property defines indicates the type of modbus register: input or holding.
        /// </summary>
        public ModbusRegisterType RegisterType { get; }
        /// <summary>
        /// This property defines the address of the error/status register. Both 3x and 4x registers accept the same address, so the type of register is used to define if its 3x or 4x.
        /// </summary>
        public ushort ErrorRegister { get; }
        /// <summary>
        /// This property defines the start value for the error state. A read value greater or equal to this one will imply the error state is active.
        /// </summary>
        public double ErrorActiveStartValue { get; }
        /// <summary>
        /// Decoder for the error/status. Defines how the modbus values are interpreted.
        /// </summary>
        public IElectricMeterValueDecoder Decoder { get; }

        public override string ToString()
        {
            // ErrorRegister is never null, so this helper always prints the hex and decimal form,
            // for example 0x0010--16.
            static string NullOrValue(ushort? value) 
            {
                return value == null ? "<null>" : $"0x{value:X4}--{value}";
            }

            // Decoder.GetType() throws a NullReferenceException when the decoder is null, so a
            // struct built by default cannot be printed.
            return $"{RegisterType:G} -- Error register: {NullOrValue(ErrorRegister)}, Error active start value: {ErrorActiveStartValue} using {Decoder.GetType().FullName}";
        }
    }
    /// <summary>
    /// This structure groups the configuration for the current or power or energy registers.
    /// </summary>
    /// <remarks>
    /// This structure has been defined to ease the unit test performed during the meter factories runs and the correct creation of the electric meter depending on these values (that are parsed from the XML file)
    /// </remarks>
    public readonly struct RegistersConfiguration<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegistersConfiguration{T}"/> struct.
        /// </summary>
        /// <param name="addressL1">The address L1.</param>
        /// <param name="addressL2">The address L2.</param>
        /// <param name="addressL3">The address L3.</param>
        /// <param name="addressSum">The address sum.</param>
        /// <param name="registerType">Type of the register.</param>
        /// <param name="decoder">The decoder.</param>
        public RegistersConfiguration(ushort? addressL1, ushort? addressL2, ushort? addressL3, ushort? addressSum, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            // A null address means that phase or the sum is not read from this meter; a
            // single-phase meter may set only L1 or only Sum.
            L1 = addressL1;
            L2 = addressL2;
            L3 = addressL3;
            Sum = addressSum;
            RegisterType = registerType;
            Decoder = decoder;
        }
        /// <summary>
        /// This property defines indicates the type of modbus register: input or holding.
        /// </summary>
        public ModbusRegisterType RegisterType { get; }
        /// <summary>
        /// Define the addres where L1 value is stored in modbus register
        /// </summary>
        public ushort? L1 { get; }
        /// <summary>
        /// Define the addres where L2 value is stored in modbus register
        /// </summary>
        public ushort? L2 { get; }
        /// <summary>
        /// Define the addres where L3 value is stored in modbus register
        /// </summary>
        public ushort? L3 { get; }
        /// <summary>
        /// Define the addres where sum values is stored in modbus register
        /// </summary>
        public ushort? Sum { get; }
        /// <summary>
        /// Decoder for the register values. Defines how the modbus values are interpreted.
        /// </summary>
        public IElectricMeterValueDecoder Decoder { get; }
        /// <summary>
        /// Like the error struct, this throws when Decoder is null, which is the case for a default
        /// instance.
        /// </summary>
        public override string ToString()
        {
            static string NullOrValue(ushort? value) 
            {
                // The address is shown in hex and decimal, for example 0x0BB8--3000, to match
                // either notation used in meter register tables.
                return value == null ? "<null>" : $"0x{value:X4}--{value}";
            }

            return $"{RegisterType:G} -- L1: {NullOrValue(L1)}, L2: {NullOrValue(L2)}, L3: {NullOrValue(L3)}, Sum: {NullOrValue(Sum)} using {Decoder.GetType().FullName}";
        }
    }
}
