/*
 * Holds the configuration values for each charge point and the settings shared by all of them.
 * EtsChargePoint carries the model, the Modbus address data, current limits and thresholds. It can
 * also carry the setup of an external electric meter read over Modbus TCP or RTU. EtsCommon
 * carries the count of charge points and DPT byte codes of the kind the to-KNX converter
 * factories' Build methods take, where an unmatched code throws.
 */
using System.IO.Ports;
using System.Net;
using EChargeIIApp.Exceptions;
using HardwareComponents.ChargePoints;
using log4net;

namespace EChargeIIApp.ETSConfiguration
{
    public struct EtsChargePoint
    {
        public enum CurrentPowerConfigType : byte
        {
            CurrentAndPower,
            CurrentOnly,
            PowerOnly
        }
        public enum DecoderType : byte
        {
            Int = 0,
            UInt = 1,
            Float = 2,
            Iskra = 3
        }

        /// <summary>
        /// The values are codes, not rates, and they skip 14 and 17; the member name gives the
        /// rate, as in B9600 = 12.
        /// </summary>
        public enum BaudRatePDB : byte
        {
            B2400 = 10,
            B4800 = 11,
            B9600 = 12,
            B19200 = 13,
            B38400 = 15,
            B57600 = 16,
            B115200 = 18
        }

        public enum EnergyConfigurationType : byte
        {
            NotUsed,
            UsePhases,
            UseSum
        }

        public enum ModbusConnectionType : byte
        {
            None = 0,
            Tcp = 1,
            Rtu = 2
        }

        /// <summary>
        /// Each value equals the count of 16-bit registers, so the width in bits is the value times
        /// 16. For example, TwoRegisters_32Bits = 2 gives 32.
        /// </summary>
        public enum RegisterWidthType : byte
        {
            OneRegister_16Bits = 1,
            TwoRegisters_32Bits = 2,
            FourRegisters_64Bits = 4
        }

        /// <summary>
        /// Multiply members use 1 to 3 and divide members use 11 to 13, with Unity at 0. The last
        /// digit is the power of ten in the name, so Div100 = 12 and Mult1000 = 3.
        /// </summary>
        public enum ScalingType : byte
        {
            Div1000 = 13,
            Div100 = 12,
            Div10 = 11,
            Unity = 0,
            Mult10 = 1,
            Mult100 = 2,
            Mult1000 = 3
        }

        /// <summary>
        /// Register addresses are given per phase for current, power and energy, plus one for the
        /// energy sum. EnergyConfiguration chooses between phase values and the sum, or marks
        /// energy as unused. The Is...InputRegister flags mark, for each quantity, whether it is
        /// read from an input register.
        /// </summary>
        public struct ExternalElectricMeterConfig
        {
            public bool IsEightDataBits;
            public bool IsBigEndian;
            public bool IsCurrentInputRegister;
            public bool IsPowerInputRegister;
            public bool IsEnergyInputRegister;
            public bool IsErrorInputRegister;
            public bool HasErrorRegister;
            public bool IsThreePhasesConnection;
            public EnergyConfigurationType EnergyConfiguration;
            public ModbusConnectionType ConnectionType;
            public byte ModbusClientId;
            public BaudRatePDB SerialBaudRate;
            public Parity SerialParity;
            public byte StopBits;
            public IPEndPoint ExternalElectricMeterModbusIpEndPoint;
            public ushort RegAddrError;
            public ushort ErrorThreshold;
            public CurrentPowerConfigType CurrentPowerConfig;
            public RegisterWidthType RegWidthError;
            public DecoderType DecoderCurrent;
            public RegisterWidthType RegWidthCurrent;
            public DecoderType DecoderPower;
            public RegisterWidthType RegWidthPower;
            public DecoderType DecoderEnergy;
            public RegisterWidthType RegWidthEnergy;
            public ScalingType ScalingCurrent;
            public ScalingType ScalingPower;
            public ScalingType ScalingEnergy;
            public ushort RegAddrCurrentL1;
            public ushort RegAddrCurrentL2;
            public ushort RegAddrCurrentL3;
            public ushort RegAddrPowerL1;
            public ushort RegAddrPowerL2;
            public ushort RegAddrPowerL3;
            public ushort RegAddrEnergyL1;
            public ushort RegAddrEnergyL2;
            public ushort RegAddrEnergyL3;
            public ushort RegAddrEnergySum;
        }

        public ChargePointType ChargePointType;
        // Modbus TCP
        public IPEndPoint ChargePointModbusIpEndPoint;
        // Modbus RTU
        public byte ModbusClientId;
        // common
        public byte LoadCurrentMinAmpere;
        /// <summary>
        /// Byte fields limit both currents to 0 to 255 A.
        /// </summary>
        public byte LoadCurrentMaxAmpere;
        public byte TemperatureWarning;
        public int ChargingCompletedThresholdMilliAmpere;
        public byte ChargingCompletedTimeMinutes;
        /// <summary>
        /// Nullable, so a charge point may carry no external meter setup at all.
        /// </summary>
        public ExternalElectricMeterConfig? ExternalElectricMeter;
    }

    public enum SendingBehaviorType
    {
        CurrentPowerEnergy,
        Temperature,
        Error
    }

    public struct EtsCommon
    {
        public byte CountOfChargePoints;
        public bool ActivateRtuTermination; 
        public Thresholds Thresholds;
        public SendingBehaviors SendingBehaviors;
        public GridInterruptionType GridInterruption;
        public byte CurrentDptCode;
        public byte PowerDptCode;
        public byte EnergyDptCode;
    }
}
