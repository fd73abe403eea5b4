/*
 * Decodes the device's ETS parameter set into typed settings: common options, load management, and
 * per-slot charge point Modbus and external electricity meter setup. Callers pass two reader
 * functions: one returns a 32-bit integer for a parameter number, the other returns an IP address
 * for an IP parameter number. ReadConfig drives the reading in a fixed order. ReadCommonParameter
 * runs first because the charge point loop is bounded by the count it stores. Many parameters pack
 * several fields into one integer, and three private helpers pull out single bits, bytes or 16-bit
 * words, counting positions from the most significant bit. Results are written into the public
 * EtsCommon, EtsLoadManagement and EtsChargePoints fields rather than returned.
 */
using System;
using System.IO.Ports;
using System.Net;
using EChargeIIApp.ETSConfiguration.Extensions;
using HardwareComponents.ChargePoints;
using log4net;

namespace EChargeIIApp.ETSConfiguration
{
  public class EtsConfiguration
  {
    private static readonly ILog Logger = LogManager.GetLogger(typeof(EtsConfiguration).FullName);

    /// <summary>
    /// Allocates all MAX_COUNT_CHARGEPOINT (5) slots up front. ReadConfig fills only the first
    /// CountOfChargePoints of them, and ReadCommonParameter caps that count at 5, so the slot index
    /// never passes the array.
    /// </summary>
    public EtsConfiguration()
    {
      EtsChargePoints = new EtsChargePoint[MAX_COUNT_CHARGEPOINT];
    }

    /// <summary>
    /// Values are cast straight from the raw sending-type parameters in ReadCommonParameter, so a
    /// number outside 0..2 is stored without a check; LogThresholds only compares against Cyclic.
    /// </summary>
    public enum CoSendingType
    {
      OnChange = 0,
      OnChangeAndCyclic = 1,
      Cyclic = 2
    }

    /// <summary>
    /// Chosen from a single bit of the common bit-field: set gives Dlm3Phase, clear gives
    /// Dlm1Phase.
    /// </summary>
    public enum DlmConnectionPhase
    {
      Dlm1Phase = 0,
      Dlm3Phase = 1
    }

    /// <summary>
    /// Cast directly from the meter measurement type parameter, with no range check.
    /// </summary>
    public enum DlmMeterType
    {
      DlmMtPower = 0,
      DlmMtCurrent = 1
    }

    public enum LoadManagementCurrentDptCode
    {
      Dpt7_012 = 0,
      Dpt9_021 = 1,
      Dpt14_019 = 2
    }

    public enum LoadManagementPowerDptCode
    {
      Dpt9_024 = 0,
      Dpt14_056 = 1
    }

    /// <summary>
    /// Decoded from the 4-bit field at start 20. ReadLoadManagementParameter stops early only for
    /// Static, so any other value, defined or not, goes on to read the dynamic settings.
    /// </summary>
    public enum LoadManagementType
    {
      Dynamic = 0,
      Static = 1
    }

    public EtsCommon EtsCommon;

    public EtsLoadManagement EtsLoadManagement;

    public EtsChargePoint[] EtsChargePoints;

    public const uint ChargePointCommunicationObjectOffset = 50;

     //common bit-field parameter- start-bitPos 32
    public const byte BitNumber_RTU_TERMINATION = 1; //bit-position: 1
    /// <summary>
    /// Positions in the common bit-field count from the most significant bit. Bit 2 tests mask 1
    /// &lt;&lt; 29 (0x20000000), and the LM type at start 20, 4 bits wide, is masked with 0xF
    /// &lt;&lt; 8, i.e. 0x00000F00.
    /// </summary>
    public const byte BitNumber_LM_ENABLE = 2; //bit-position: 2
    public const byte StartBitNumber_LM_TYPE = 20; //bit-position: 20 start
    public const byte NumBits_LM_TYPE = 4; //bit-position: 20-23
    public const byte BitNumber_DLM_CONNECTION_PHASE = 3; //bit-position: 3
    public const byte BitNumber_DLM_METER_MONITOR_OBJECT = 4; //bit-position: 4
    /// <summary>
    /// The three DPT codes are adjacent nibbles: starts 8, 12 and 16 shift down by 20, 16 and 12. A
    /// bit-field of 0x00123000 therefore gives current 1, power 2 and energy 3.
    /// </summary>
    public const byte StartBitNumber_COMMON_CURRENT_DPT_CODE = 8; //bit-position: 8 start
    public const byte StartBitNumber_COMMON_POWER_DPT_CODE = 12; //bit-position: 12 start
    public const byte StartBitNumber_COMMON_ENERGY_DPT_CODE = 16; //bit-position: 16 start
    public const byte NumBits_COMMON_DPT_CODE = 4; //length: 4

    // number parameter cnt==? first==numParam_COMMON_BITFIELD
    public const uint NumParam_BITFIELD_PARAMETER = 1; //NumParam

    // number parameter cnt==11 first==numParam_COMMON_NUMBER_OF_CHARGEPOINTS
    public const uint NumParam_COMMON_NUMBER_OF_CHARGEPOINTS = 2; //NumParam
    /// <summary>
    /// Common and load management parameter numbers are passed to the number reader unchanged. All
    /// lie between 1 and 20, below the first charge point number 26.
    /// </summary>
    public const uint NumParam_COMMON_THRESHOLD_FOR_CURRENT = 3; //NumParam
    public const uint NumParam_COMMON_THRESHOLD_FOR_POWER = 4; //NumParam
    public const uint NumParam_COMMON_THRESHOLD_FOR_ENERGY = 5; //NumParam
    public const uint NumParam_COMMON_SENDING_TYPE_CPE = 7; //NumParam
    public const uint NumParam_COMMON_SENDING_INTERVAL_CPE = 8; //NumParam
    public const uint NumParam_COMMON_SENDING_TYPE_TEMP = 9; //NumParam
    public const uint NumParam_COMMON_SENDING_INTERVAL_TEMP = 10; //NumParam
    public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED = 11; //NumParam
    public const uint NumParam_COMMON_SENDING_TYPE_ERROR = 12; //NumParam
    public const uint NumParam_COMMON_SENDING_INTERVAL_ERROR = 13; //NumParam
    public const uint NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION = 19; //NumParam
    public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP = 20; //NumParam
    // number parameter cnt==4 first==NumParam_LM_NH1_TYPE
    public const uint NumParam_LM_NH1_TYPE = 15; //NumParam
    public const uint NumParam_LM_LOADRESERVE = 16; //NumParam
    public const uint NumParam_LM_PRIORITY_CHARGEPOINT = 17; //NumParam
    public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE = 14; //NumParam
    public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE = 6; //NumParam
    public const uint NumParam_DLM_METER_HEARTBEAT_INTERVAL = 18; //NumParam
    /// <summary>
    /// Caps CountOfChargePoints in ReadCommonParameter and sets the length of EtsChargePoints.
    /// </summary>
    public const uint MAX_COUNT_CHARGEPOINT = 5;
    /// <summary>
    /// Stride between charge point slots: slot index i reads base + 30 * i, so the model of index 2
    /// is 28 + 60 = 88. The per-slot numbers 26..47 fit inside one stride, so no two slots share a
    /// number.
    /// </summary>
    public const uint Offset_NUMPARAM_CHARGEPOINT = 30;
    // number parameter cnt==21 first==numParam_CP_EEM_BITFIELD
    public const uint NumParam_CP_EEM_BITFIELD = 26; //NumParam
    public const uint NumParam_CP_MANUFACTURER = 27; //NumParam
    public const uint NumParam_CP_MODEL = 28; //NumParam
    public const uint NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED = 29;
    public const uint NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED = 30; //NumParam
    public const uint NumParam_CP_TCP_PORT = 31; //NumParam
    public const uint NumParam_CP_EEM_CONNECTION_TYPE_MODBUSID = 33; //NumParam
    public const uint NumParam_CP_EEM_BAUDRATE_PARITY_STOPBITS_IPPORT = 34; //NumParam
    public const uint NumParam_CP_EEM_ERROR_REG_ERROR_THRESHOLD = 35; //NumParam
    public const uint NumParam_CP_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES = 36; //NumParam
    public const uint NumParam_CP_EEM_SCALING_FACTORS = 37; //NumParam
    public const uint NumParam_CP_MODBUS_ID = 38; //NumParam
    public const uint NumParam_CP_LOADCURRENT_MIN = 39; //NumParam
    public const uint NumParam_CP_LOADCURRENT_MAX = 40; //NumParam
    public const uint NumParam_CP_TEMPWARNING_TEMP = 41; //NumParam
    public const uint NumParam_CP_EEM_CURRENT_REG_L1_L2 = 43; //NumParam
    public const uint NumParam_CP_EEM_CURRENT_REG_L3_POWER_REG_L1 = 44; //NumParam
    public const uint NumParam_CP_EEM_POWER_REG_L2_L3 = 45; //NumParam
    public const uint NumParam_CP_EEM_ENERGY_REG_L1_L2 = 46; //NumParam
    public const uint NumParam_CP_EEM_ENERGY_REG_L3_SUM = 47; //NumParam

    // Careful: there are other 1s for other objects
    public const uint Offset_IPPARAM_CHARGEPOINT = 1;
    /// <summary>
    /// IP parameters have their own numbering. Slot index i reads its charge point address from 1 +
    /// i and its meter address from 11 + i, so with at most five slots the ranges 1..5 and 11..15
    /// stay apart.
    /// </summary>
    public const uint IpParam_CHARGEPOINT_IP_ADDRESS = 1 + 0;
    public const uint IpParam_CHARGEPOINT_EEM_IP_ADDRESS = 1 + 10;

    /// <summary>
    /// EEM bit numbers also count from the most significant bit, written as 32 - k. The usage bit
    /// is 9, tested with mask 1 &lt;&lt; 22 (0x00400000).
    /// </summary>
    public const int EEM_BITFIELD_BIT_USAGE = 32 - 23; //bit-position-9, length=1 ||9 - EEM_USE true || false
    public const int EEM_BITFIELD_BIT_USE_ENERGY_SUM = 32 - 22; //bit-position-10, length=1 ||10 - USE istSumme
    public const int EEM_BITFIELD_BIT_SERIAL_8DATABITS = 32 - 21; //bit-position-11, length=1 ||11- 8DatenBits
    public const int EEM_BITFIELD_BIT_BYTEORDER_BIGENDIAN = 32 - 20; //bit-position-12, length=1 ||12- big Endian
    public const int EEM_BITFIELD_BIT_CURRENT_INPUTREGISTER = 32 - 18; //bit-position-14, length=1 ||14-use current input reg
    public const int EEM_BITFIELD_BIT_POWER_INPUTREGISTER = 32 - 17; //bit-position-15, length=1 ||15-..power
    public const int EEM_BITFIELD_BIT_ENERGY_INPUTREGISTER = 32 - 16; //bit-position-16, length=1 ||16-..energy
    public const int EEM_BITFIELD_BIT_ERROR_INPUTREGISTER = 32 - 15; //bit-position-17, length=1 ||17-..error
    public const int EEM_BITFIELD_BIT_THREE_PHASES = 32 - 14; //bit-position-18, length=1 ||18-..anlagenAnschluss
    public const int EEM_BITFIELD_BIT_USE_ERROR = 32 - 13; //bit-position-19, length=1 ||19-..use error
    public const int EEM_BITFIELD_BIT_USE_ENERGY = 32 - 12; //bit-position-20, length=1 ||20-..use energy

    /// <summary>
    /// In the connection-type/Modbus ID parameter, start 24 with 8 bits means shift 0 (the lowest
    /// byte) for the Modbus ID, and start 16 means shift 8 for the connection type. For example,
    /// 0x00000203 gives type 2 and ID 3.
    /// </summary>
    public const int StartBitNumber_EEM_MODBUSID = 24; //EDS: N24.0  (bit-position: 24-31)
    public const int StartBitNumber_EEM_CONNECTION_TYPE = 16; //EDS: N16.0  (bit-position: 16-23)
    public const uint NumBits_EEM_CONNECTION_TYPE_MODBUSID = 8; //length=8

    /// <summary>
    /// Baud rate, parity, stop bits and IP port share one parameter. Baud rate is the top byte,
    /// parity and stop bits are the high and low nibble of the next byte, and the port is the low
    /// 16 bits. For example, 0x050101F6 gives baud code 5, parity 0, stop bits 1 and port 502.
    /// </summary>
    public const int StartBitNumber_EEM_BAUDRATE = 0; //EDS: N20.0 (bit-position: 0-7)
    public const uint NumBits_EEM_BAUDRATE = 8; //length=8
    public const int StartBitNumber_EEM_PARITY = 8; //EDS: N20.1  (bit-position: 8-11)
    public const uint NumBits_EEM_PARITY = 4; //length=4
    public const int StartBitNumber_EEM_STOPBITS = 12; //EDS: N20.2  (bit-position: 12-15)
    public const uint NumBits_EEM_STOPBITS = 4; //length=4
    public const int StartBitNumber_EEM_IPPORT = 16; //EDS: N20.3  (bit-position: 16-31)
    public const uint NumBits_EEM_IPPORT = 16; //length=16

    /// <summary>
    /// 16-bit register addresses sit two per parameter: start 0 is the upper half (shift 16) and
    /// start 16 the lower half (shift 0).
    /// </summary>
    public const int StartBitNumber_ERROR_REG = 0; //EDS: N26.0 (bit-position: 0-15)
    public const int StartBitNumber_CURRENT_L1_REG = 0;  //N30.0  (bit-position: 0-15)
    public const int StartBitNumber_CURRENT_L2_REG = 16; //N30.1  (bit-position: 16-31)
    public const int StartBitNumber_CURRENT_L3_REG = 0;  //N31.1  (bit-position: 0-15)
    public const int StartBitNumber_POWER_L1_REG = 16; //N31.0  (bit-position: 16-31)
    public const int StartBitNumber_POWER_L2_REG = 0;  //N32.0  (bit-position: 0-15)
    public const int StartBitNumber_POWER_L3_REG = 16; //N32.1  (bit-position: 16-31)
    public const int StartBitNumber_ENERGY_L1_REG = 0;  //N33.0  (bit-position: 0-15)
    public const int StartBitNumber_ENERGY_L2_REG = 16;  //N33.1  (bit-position: 16-31)
    public const int StartBitNumber_ENERGY_L3_REG = 0;  //N34.0  (bit-position: 0-15)
    public const int StartBitNumber_ENERGY_SUM_REG = 16;  //N34.1  (bit-position: 16-31)
    public const uint NumBits_EEM_REGISTER = 16; //length=16

    /// <summary>
    /// The error threshold is the lower half of the parameter whose upper half holds the error
    /// register address.
    /// </summary>
    public const int StartBitNumber_ERROR_THRESHOLD = 16; //EDS: N28.0 (bit-position: 16-31)
    public const uint NumBits_EEM_ERROR_THRESHOLD = 16; //length=16
    //Means.: StartBitNumbers from EDS            //bit-position in the popup
    public const int StartBitNumber_CURRENT_POWER_USAGE = 0; //N37.0 (bit-position: 0-3)
    public const int StartBitNumber_REGWIDTH_ERROR = 4; //N37.1 (bit-position: 4-7)
    public const int StartBitNumber_DECODER_CURRENT = 8; //N37.2 (bit-position: 8-11)
    public const int StartBitNumber_REGWIDTH_CURRENT = 12; //N37.3 (bit-position: 12-15)
    public const int StartBitNumber_DECODER_POWER = 16; //N37.4 (bit-position: 16-19)
    public const int StartBitNumber_REGWIDTH_POWER = 20; //N37.5 (bit-position: 20-23)
    public const int StartBitNumber_DECODER_ENERGY = 24; //N37.6 (bit-position: 24-27)
    public const int StartBitNumber_REGWIDTH_ENERGY = 28; //N37.7 (bit-position: 28-31)
    public const uint NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES = 4; //length=4

    /// <summary>
    /// Scaling codes are bytes counted from the top: current is shifted by 24, power by 16 and
    /// energy by 8. The lowest byte is not read.
    /// </summary>
    public const int StartBitNumber_SCALING_CURRENT = 0; //N38.0 (bit-position: 0-7)
    public const int StartBitNumber_SCALING_POWER = 8; //N38.1 (bit-position: 8-15)
    public const int StartBitNumber_SCALING_ENERGY = 16; //N38.2 (bit-position: 16-23)
    public const uint NumBits_SCALING = 8; //length=8

    /// <summary>
    /// Order matters: ReadCommonParameter sets and caps CountOfChargePoints, which bounds the slot
    /// loop, and slots beyond the count keep whatever they held before. Exceptions from the readers
    /// or decoders are not caught, so a failure stops the read partway, with earlier fields already
    /// written.
    /// </summary>
    public void ReadConfig(Func<uint, int> funcReadNumberParameter, Func<uint, IPAddress> funcReadIpParameter)
    {
      Logger.Info("Reading ETS configuration...");
      ReadCommonParameter(funcReadNumberParameter);
      Logger.Info("   common parameters done");
      ReadLoadManagementParameter(funcReadNumberParameter);
      Logger.Info("   load management parameters done");
      for (uint indexOfCP = 0; indexOfCP < EtsCommon.CountOfChargePoints; ++indexOfCP)
      {
        ReadChargePointParameter(funcReadNumberParameter, funcReadIpParameter, indexOfCP);
        Logger.Info("   charge point slot " + (indexOfCP + 1) + " parameters done");
      }
    }

    //bit –positions, they start from right with 0, value in ETS range from 0 to 31
    //read from left!
    private static bool GetBitValueFromBitField(int parameterValue, byte bitNumber)
    {
      // Bit 0 is the most significant bit: bit 2 shifts 1 by 29, and bit 31 by 0.
      var bitshift = (byte)(31 - bitNumber);
      return (parameterValue & (1 << bitshift)) > 0;
    }

    /// <summary>
    /// Returns the numBits-wide field that starts at startBitNumber, counting from the most
    /// significant bit, moved down to the low end. numBits must be 1..8 and the field must end by
    /// bit 31, or the method throws.
    /// </summary>
    private static byte GetByteValueFromBitField(int parameterValue, byte startBitNumber, uint numBits)
    {
      if (numBits == 0 || numBits > 8 * sizeof(byte))
      {
        throw new ArgumentOutOfRangeException(nameof(numBits), numBits, "Invalid length");
      }
      if (startBitNumber > 32 - numBits)
      {
        throw new OverflowException(startBitNumber + " + " + numBits + " exceeds 32 bits");
      }

      // Example: start 20 with 4 bits gives shift 8 and mask 0xF00, so 0x00000100 yields 1.
      int bitshift = 32 - startBitNumber - (int)numBits;
      var bitmask = ((int)Math.Pow(2, numBits) - 1) << bitshift;
      // When the field reaches the top bit, the mask is negative and >> sign-extends. The byte
      // cast keeps only the low 8 bits, so start 0 with 8 bits still returns the top byte.
      return (byte)((parameterValue & bitmask) >> bitshift);
    }

    /// <summary>
    /// Same decoding as GetByteValueFromBitField, for fields of 1..16 bits.
    /// </summary>
    private static ushort GetUShortValueFromBitField(int parameterValue, byte startBitNumber, uint numBits)
    {
      if (numBits == 0 || numBits > 8 * sizeof(ushort))
      {
        throw new ArgumentOutOfRangeException(nameof(numBits), numBits, "Invalid length");
      }
      if (startBitNumber > 32 - numBits)
      {
        throw new OverflowException(startBitNumber + " + " + numBits + " exceeds 32 bits");
      }

      int bitshift = 32 - startBitNumber - (int)numBits;
      var bitmask = ((int)Math.Pow(2, numBits) - 1) << bitshift;
      // Start 0 with 16 bits gives shift 16 and mask 0xFFFF << 16. The ushort cast drops the
      // sign-extended high bits and leaves the upper half of the parameter.
      return (ushort)((parameterValue & bitmask) >> bitshift);
    }

    /// <summary>
    /// Reads in three guarded stages. First the enable bit; then type, priority charge point, NH1
    /// fuse and load reserve; then, unless the type is Static, the dynamic meter settings. Fields
    /// of a skipped stage keep their previous values.
    /// </summary>
    public void ReadLoadManagementParameter(Func<uint, int> funcReadNumberParameter)
    {
      // This is the same bit-field parameter that ReadCommonParameter decodes; it is read again
      // here.
      int parameterValue = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
      EtsLoadManagement.IsEnabled = GetBitValueFromBitField(parameterValue, BitNumber_LM_ENABLE);
      if (!EtsLoadManagement.IsEnabled)
      {
        return; //nothing more to do, LM is not enabled
      }
      EtsLoadManagement.LoadManagementMode = (LoadManagementType)GetByteValueFromBitField(parameterValue, StartBitNumber_LM_TYPE, NumBits_LM_TYPE);
      // The byte casts keep only the low 8 bits of each raw value, so 300 becomes 44.
      EtsLoadManagement.PrioritizedChargePoint = (byte)funcReadNumberParameter(NumParam_LM_PRIORITY_CHARGEPOINT);
      EtsLoadManagement.Nh1Fuse = (byte)funcReadNumberParameter(NumParam_LM_NH1_TYPE);
      EtsLoadManagement.LoadReserve = (byte)funcReadNumberParameter(NumParam_LM_LOADRESERVE);

      if (EtsLoadManagement.LoadManagementMode == LoadManagementType.Static)
      {
        return; //nothing more to do, LM is in static mode
      }
      EtsLoadManagement.ConnectionPhase = GetBitValueFromBitField(parameterValue, BitNumber_DLM_CONNECTION_PHASE)
                                              ? DlmConnectionPhase.Dlm3Phase
                                              : DlmConnectionPhase.Dlm1Phase;
      EtsLoadManagement.MeterType = (DlmMeterType)funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE);
      EtsLoadManagement.MeterTypeDptCode = (byte)funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE);
      // The heartbeat interval is stored as the raw integer, without a cast.
      EtsLoadManagement.MeterHeartbeatInterval = funcReadNumberParameter(NumParam_DLM_METER_HEARTBEAT_INTERVAL);
      EtsLoadManagement.MeterMonitorObject = GetBitValueFromBitField(parameterValue, BitNumber_DLM_METER_MONITOR_OBJECT);
    }

    /// <summary>
    /// Fills slot indexOfCP, which must be below the array length of 5. Every number parameter is
    /// the slot-0 number plus 30 * indexOfCP. The meter block is read and built only when the EEM
    /// usage bit is set.
    /// </summary>
    public void ReadChargePointParameter(Func<uint, int> funcReadNumberParameter, Func<uint, IPAddress> funcReadIpParameter, uint indexOfCP)
    {
      // Two bits choose among three modes. Energy bit clear gives NotUsed whatever the sum bit
      // says; energy set with sum clear gives UsePhases; both set gives UseSum.
      EtsChargePoint.EnergyConfigurationType GetEnergyConfigurationFromBitField(int bitfield)
      {
        if (!GetBitValueFromBitField(bitfield, EEM_BITFIELD_BIT_USE_ENERGY))
        {
          return EtsChargePoint.EnergyConfigurationType.NotUsed;
        }
        if (!GetBitValueFromBitField(bitfield, EEM_BITFIELD_BIT_USE_ENERGY_SUM))
        {
          return EtsChargePoint.EnergyConfigurationType.UsePhases;
        }
        return EtsChargePoint.EnergyConfigurationType.UseSum;
      }
      uint number = NumParam_CP_MANUFACTURER + Offset_NUMPARAM_CHARGEPOINT * indexOfCP;// New number combined from manufacturer and model is put before it
      var manufacturer = funcReadNumberParameter(number);                             ///   "--CP (1..5) Manufacturer"
      var model = funcReadNumberParameter(NumParam_CP_MODEL + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);            //"--CP (1..5) Model"
      // The manufacturer's low 16 bits go to the upper half and the model's low 16 bits to the
      // lower half, so manufacturer 3 with model 7 gives 0x00030007.
      EtsChargePoints[indexOfCP].ChargePointType = (ChargePointType) (((manufacturer & 0xFFFF) << 16) + (model & 0xFFFF));

      var chargePointModbusIpPort = funcReadNumberParameter(NumParam_CP_TCP_PORT + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      // A port of 0 is replaced by 502, the registered Modbus TCP port, for every type except the
      // one compared here, which keeps 0.
      if (EtsChargePoints[indexOfCP].ChargePointType != ChargePointType.mennekesAmedioProfessional_V_5_12 && chargePointModbusIpPort == 0)
      {
        // Set port to standard value.
        chargePointModbusIpPort = 502;
      }

      // IPEndPoint rejects a port outside 0..65535 with ArgumentOutOfRangeException and a null
      // address with ArgumentNullException, so bad reader output ends the read here.
      EtsChargePoints[indexOfCP].ChargePointModbusIpEndPoint = new IPEndPoint(
        funcReadIpParameter(IpParam_CHARGEPOINT_IP_ADDRESS + indexOfCP),
        chargePointModbusIpPort //from 1 to 65535
                                //Address type:  EtsIpAddrT, MIB/knxMemIPAssignTable
                                //Format: knxAddrTypeSeg28/28_Bits/v1.0
                                //Size: 4 Octets
                                //unsignedInt   Standard IP: 192.168.1.1
        );
      EtsChargePoints[indexOfCP].ModbusClientId =(byte)funcReadNumberParameter(NumParam_CP_MODBUS_ID + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      EtsChargePoints[indexOfCP].LoadCurrentMaxAmpere =(byte)funcReadNumberParameter(NumParam_CP_LOADCURRENT_MAX + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      EtsChargePoints[indexOfCP].LoadCurrentMinAmpere =(byte)funcReadNumberParameter(NumParam_CP_LOADCURRENT_MIN + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      EtsChargePoints[indexOfCP].TemperatureWarning =(byte)funcReadNumberParameter(NumParam_CP_TEMPWARNING_TEMP + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      // The threshold is kept as the full integer, while the neighbouring values are truncated to
      // a byte.
      EtsChargePoints[indexOfCP].ChargingCompletedThresholdMilliAmpere = funcReadNumberParameter(NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      EtsChargePoints[indexOfCP].ChargingCompletedTimeMinutes =(byte)funcReadNumberParameter(NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEemBitField = funcReadNumberParameter(NumParam_CP_EEM_BITFIELD + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      // This is bit 9 from the top, mask 0x00400000. When it is clear, ExternalElectricMeter is
      // left as it was.
      if (!GetBitValueFromBitField(parEemBitField,EEM_BITFIELD_BIT_USAGE))
      {
        return; //nothing else to do here because eEM is not used
      }
      int parEEM_CONNECTION_TYPE_modbusID = funcReadNumberParameter(NumParam_CP_EEM_CONNECTION_TYPE_MODBUSID + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
      // The Modbus ID and the connection type come from the lowest and second-lowest byte of the
      // same parameter.
      var modbusId = GetByteValueFromBitField(parEEM_CONNECTION_TYPE_modbusID, StartBitNumber_EEM_MODBUSID, NumBits_EEM_CONNECTION_TYPE_MODBUSID);

      int parEemBaudrateParityStopbisIpPort = funcReadNumberParameter(NumParam_CP_EEM_BAUDRATE_PARITY_STOPBITS_IPPORT + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_ERROR_REG_ERROR_THRESHOLD = funcReadNumberParameter(NumParam_CP_EEM_ERROR_REG_ERROR_THRESHOLD + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_SCALING_FACTORS = funcReadNumberParameter(NumParam_CP_EEM_SCALING_FACTORS + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_CURRENT_REG_L1_L2 = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_REG_L1_L2 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_CURRENT_REG_L3_POWER_REG_L1 = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_REG_L3_POWER_REG_L1 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_POWER_REG_L2_L3 = funcReadNumberParameter(NumParam_CP_EEM_POWER_REG_L2_L3 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_ENERGY_REG_L1_L2 = funcReadNumberParameter(NumParam_CP_EEM_ENERGY_REG_L1_L2 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      int parEEM_ENERGY_REG_L3_SUM = funcReadNumberParameter(NumParam_CP_EEM_ENERGY_REG_L3_SUM + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

      // All ten raw parameters are read before this object is built, and it replaces any previous
      // meter config for the slot in one assignment. Enum casts of the decoded fields are not
      // checked, so an undefined code is stored as-is; AsSupportedBaudrates and Factor throw for
      // values they don't map.
      EtsChargePoints[indexOfCP].ExternalElectricMeter = new EtsChargePoint.ExternalElectricMeterConfig
      {
        IsEightDataBits = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_SERIAL_8DATABITS),
        IsBigEndian = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_BYTEORDER_BIGENDIAN),
        IsCurrentInputRegister = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_CURRENT_INPUTREGISTER),
        IsPowerInputRegister = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_POWER_INPUTREGISTER),
        IsEnergyInputRegister = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_ENERGY_INPUTREGISTER),
        IsErrorInputRegister = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_ERROR_INPUTREGISTER),
        HasErrorRegister = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_USE_ERROR),
        IsThreePhasesConnection = GetBitValueFromBitField(parEemBitField, EEM_BITFIELD_BIT_THREE_PHASES),         // 1phase   3phases
        EnergyConfiguration = GetEnergyConfigurationFromBitField(parEemBitField),              //  not use  use_phases use_sum

        ConnectionType = (EtsChargePoint.ModbusConnectionType) GetByteValueFromBitField(
          parEEM_CONNECTION_TYPE_modbusID, StartBitNumber_EEM_CONNECTION_TYPE, NumBits_EEM_CONNECTION_TYPE_MODBUSID),
        ModbusClientId = modbusId,

        SerialBaudRate = (EtsChargePoint.BaudRatePDB)GetByteValueFromBitField(parEemBaudrateParityStopbisIpPort, StartBitNumber_EEM_BAUDRATE, NumBits_EEM_BAUDRATE), //300 600 1200 2400 4800 9600 19200 38400 57600 115200 230400
        SerialParity = (Parity) GetByteValueFromBitField(parEemBaudrateParityStopbisIpPort, StartBitNumber_EEM_PARITY, NumBits_EEM_PARITY), //None Even Odd
        StopBits = GetByteValueFromBitField(parEemBaudrateParityStopbisIpPort, StartBitNumber_EEM_STOPBITS, NumBits_EEM_STOPBITS), //0..4
        ExternalElectricMeterModbusIpEndPoint = new IPEndPoint(
        funcReadIpParameter(IpParam_CHARGEPOINT_EEM_IP_ADDRESS + indexOfCP), 
        GetUShortValueFromBitField(parEemBaudrateParityStopbisIpPort, StartBitNumber_EEM_IPPORT, NumBits_EEM_IPPORT)),

        RegAddrError = GetUShortValueFromBitField(parEEM_ERROR_REG_ERROR_THRESHOLD, StartBitNumber_ERROR_REG, NumBits_EEM_REGISTER), //use when eEMUsage = true    16-31
        ErrorThreshold = GetUShortValueFromBitField(parEEM_ERROR_REG_ERROR_THRESHOLD, StartBitNumber_ERROR_THRESHOLD, NumBits_EEM_ERROR_THRESHOLD), //EDS: N28.0 (bit-position: 16-31)

        CurrentPowerConfig = (EtsChargePoint.CurrentPowerConfigType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES, StartBitNumber_CURRENT_POWER_USAGE, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), //error|curr|power|energy 0000..return --> c-s-e
        RegWidthError = (EtsChargePoint.RegisterWidthType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES,StartBitNumber_REGWIDTH_ERROR, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 1 register->r1 or 2 registers with s32->r21 u32->r22 or 4 registers with f64->r41
        DecoderCurrent = (EtsChargePoint.DecoderType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES,StartBitNumber_DECODER_CURRENT, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 0000..return --> 0..2 L1 L2 L3
        RegWidthCurrent = (EtsChargePoint.RegisterWidthType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES,StartBitNumber_REGWIDTH_CURRENT, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 1 register->r1 or 2 registers with s32->r21 u32->r22 or 4 registers with f64->r41
        DecoderPower = (EtsChargePoint.DecoderType)  GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES,StartBitNumber_DECODER_POWER, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 0000..return --> 0..2 L1 L2 L3
        RegWidthPower = (EtsChargePoint.RegisterWidthType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES, StartBitNumber_REGWIDTH_POWER, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 1 register->r1 or 2 registers with s32->r21 u32->r22 or 4 registers with f64->r41
        DecoderEnergy = (EtsChargePoint.DecoderType)GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES, StartBitNumber_DECODER_ENERGY, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 0000..return --> 0..2 L1 L2 L3
        RegWidthEnergy = (EtsChargePoint.RegisterWidthType) GetByteValueFromBitField(parEEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES, StartBitNumber_REGWIDTH_ENERGY, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES), // 1 register->r1 or 2 registers with s32->r21 u32->r22 or 4 registers with f64->r41

        ScalingCurrent = (EtsChargePoint.ScalingType) GetByteValueFromBitField(parEEM_SCALING_FACTORS, StartBitNumber_SCALING_CURRENT, NumBits_SCALING), // 1/1000 1/100 1/10 1 10 100 1000
        ScalingPower = (EtsChargePoint.ScalingType) GetByteValueFromBitField(parEEM_SCALING_FACTORS, StartBitNumber_SCALING_POWER, NumBits_SCALING),
        ScalingEnergy = (EtsChargePoint.ScalingType) GetByteValueFromBitField(parEEM_SCALING_FACTORS, StartBitNumber_SCALING_ENERGY, NumBits_SCALING),

        RegAddrCurrentL1 = GetUShortValueFromBitField(parEEM_CURRENT_REG_L1_L2, StartBitNumber_CURRENT_L1_REG, NumBits_EEM_REGISTER), //0...65535, for electricity or temperature 
        RegAddrCurrentL2 = GetUShortValueFromBitField(parEEM_CURRENT_REG_L1_L2, StartBitNumber_CURRENT_L2_REG, NumBits_EEM_REGISTER),
        RegAddrCurrentL3 = GetUShortValueFromBitField(parEEM_CURRENT_REG_L3_POWER_REG_L1, StartBitNumber_CURRENT_L3_REG, NumBits_EEM_REGISTER),

        RegAddrPowerL1 = GetUShortValueFromBitField(parEEM_CURRENT_REG_L3_POWER_REG_L1, StartBitNumber_POWER_L1_REG, NumBits_EEM_REGISTER),
        RegAddrPowerL2 = GetUShortValueFromBitField(parEEM_POWER_REG_L2_L3, StartBitNumber_POWER_L2_REG, NumBits_EEM_REGISTER),
        RegAddrPowerL3 = GetUShortValueFromBitField(parEEM_POWER_REG_L2_L3, StartBitNumber_POWER_L3_REG, NumBits_EEM_REGISTER),

        RegAddrEnergyL1 = GetUShortValueFromBitField(parEEM_ENERGY_REG_L1_L2, StartBitNumber_ENERGY_L1_REG, NumBits_EEM_REGISTER),
        RegAddrEnergyL2 = GetUShortValueFromBitField(parEEM_ENERGY_REG_L1_L2, StartBitNumber_ENERGY_L2_REG, NumBits_EEM_REGISTER),
        RegAddrEnergyL3 = GetUShortValueFromBitField(parEEM_ENERGY_REG_L3_SUM, StartBitNumber_ENERGY_L3_REG, NumBits_EEM_REGISTER), //0...65535
        RegAddrEnergySum = GetUShortValueFromBitField(parEEM_ENERGY_REG_L3_SUM, StartBitNumber_ENERGY_SUM_REG, NumBits_EEM_REGISTER)
      };
    }

    /// <summary>
    /// Decodes the bit-field flags and DPT codes, caps the charge point count, rebuilds the sending
    /// behaviors, reads the thresholds and picks the grid interruption current.
    /// </summary>
    public void ReadCommonParameter(Func<uint, int> funcReadNumberParameter)
    {
      int parameterValue = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
      EtsCommon.ActivateRtuTermination = GetBitValueFromBitField(parameterValue, BitNumber_RTU_TERMINATION);
      EtsCommon.CurrentDptCode = GetByteValueFromBitField(parameterValue, StartBitNumber_COMMON_CURRENT_DPT_CODE, NumBits_COMMON_DPT_CODE);
      EtsCommon.PowerDptCode = GetByteValueFromBitField(parameterValue, StartBitNumber_COMMON_POWER_DPT_CODE, NumBits_COMMON_DPT_CODE);
      EtsCommon.EnergyDptCode = GetByteValueFromBitField(parameterValue, StartBitNumber_COMMON_ENERGY_DPT_CODE, NumBits_COMMON_DPT_CODE);
      // Because of the byte cast, a raw 256 becomes 0 and no slots are read; a raw 7 is capped to
      // 5 below.
      EtsCommon.CountOfChargePoints = (byte)funcReadNumberParameter(NumParam_COMMON_NUMBER_OF_CHARGEPOINTS);
      if (EtsCommon.CountOfChargePoints > MAX_COUNT_CHARGEPOINT)
      {
        Logger.Warn($"Configured number of charge points ({EtsCommon.CountOfChargePoints}) larger than supported. Limiting to the first {MAX_COUNT_CHARGEPOINT}.");
        EtsCommon.CountOfChargePoints = (byte)MAX_COUNT_CHARGEPOINT;
      }

      // A new SendingBehaviors is created on every call before the three Add calls, so the entries
      // are never added to an earlier object.
      EtsCommon.SendingBehaviors = new SendingBehaviors();
      EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.CurrentPowerEnergy, new SendingBehavior
      {
        Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_CPE),
        SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_CPE)
      });
      EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Error, new SendingBehavior
      {
        Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_ERROR),
        SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_ERROR)
      });
      EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Temperature, new SendingBehavior
      {
        Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_TEMP),
        SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_TEMP)
      });

      // Thresholds are stored as raw integers in mA, W and Wh.
      EtsCommon.Thresholds.CurrentMilliAmpere = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_CURRENT);
      EtsCommon.Thresholds.PowerWatt = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_POWER);
      EtsCommon.Thresholds.EnergyWattHour = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_ENERGY);

      var thresholdForTempDeprecated = (uint)funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED);
      // uint.MaxValue is what a raw -1 becomes after the cast. Only that value selects parameter
      // 20, which holds tenths of a kelvin (2980 gives 298.0 K); any other value is taken as whole
      // kelvin.
      if (thresholdForTempDeprecated == uint.MaxValue)
      {
        // Temperature is used to store the factor of 10 to get K. Needs to be converted to K.
        EtsCommon.Thresholds.TemperatureKelvin = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP) / 10.0f;
      }
      else
      {
        // For KNX Download before release 1.2.
        Logger.Info("KNX download prior v1.2 detected.");
        EtsCommon.Thresholds.TemperatureKelvin = (int)thresholdForTempDeprecated;
      }

      // Must follow the three Add calls, since LogThresholds looks up the CurrentPowerEnergy and
      // Temperature entries.
      LogThresholds();

      int gridInterruption = funcReadNumberParameter(NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION);
      // Only 0 and 6 are accepted; any other value is logged as an error and falls back to
      // Interrupt0A.
      switch (gridInterruption)
      {
        case 0:
          EtsCommon.GridInterruption = GridInterruptionType.Interrupt0A;
          break;
        case 6:
          EtsCommon.GridInterruption = GridInterruptionType.Interrupt6A;
          break;
        default:
          Logger.Error($"Unknown interruption current configured: {gridInterruption}; Using 0A.");
          EtsCommon.GridInterruption = GridInterruptionType.Interrupt0A;
          break;
      }
    }

    /// <summary>
    /// Logs the current, power and energy thresholds unless the CPE sending type is Cyclic, and the
    /// temperature threshold unless the temperature type is Cyclic. OnChange, OnChangeAndCyclic and
    /// undefined values all log.
    /// </summary>
    private void LogThresholds()
    {
      if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy].SendingType
          != CoSendingType.Cyclic)
      {
        Logger.Info($"Current threshold: {EtsCommon.Thresholds.CurrentMilliAmpere} mA");
        Logger.Info($"Power threshold: {EtsCommon.Thresholds.PowerWatt} W");
        Logger.Info($"Energy threshold: {EtsCommon.Thresholds.EnergyWattHour} Wh");
      }
      if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.Temperature].SendingType
          != CoSendingType.Cyclic)
      {
        Logger.Info($"Temperature threshold: {EtsCommon.Thresholds.TemperatureKelvin} K");
      }
    }
  }
}
