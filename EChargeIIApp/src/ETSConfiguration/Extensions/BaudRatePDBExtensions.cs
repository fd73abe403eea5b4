/*
 * Maps the baud rate code decoded from a charge point's meter parameter onto the Modbus library's
 * SupportedBaudrates. Seven rates from 2400 to 115200 are mapped one to one. Any other BaudRatePDB
 * value, including an undefined code cast from the configuration, throws
 * ArgumentOutOfRangeException.
 */
using System;
using EChargeIIApp.ETSConfiguration;
using ModbusCommunicationManager.Settings;

namespace EChargeIIApp.ETSConfiguration.Extensions
{
  public static class BaudRatePDBExtensions
  {
    public static SupportedBaudrates AsSupportedBaudrates(this EtsChargePoint.BaudRatePDB @this)
    {
      switch (@this)
      {
        case EtsChargePoint.BaudRatePDB.B2400:
          return SupportedBaudrates.Baud_2400;
        case EtsChargePoint.BaudRatePDB.B4800:
          return SupportedBaudrates.Baud_4800;
        case EtsChargePoint.BaudRatePDB.B9600:
          return SupportedBaudrates.Baud_9600;
        case EtsChargePoint.BaudRatePDB.B19200:
          return SupportedBaudrates.Baud_19200;
        case EtsChargePoint.BaudRatePDB.B38400:
          return SupportedBaudrates.Baud_38400;
        case EtsChargePoint.BaudRatePDB.B57600:
          return SupportedBaudrates.Baud_57600;
        case EtsChargePoint.BaudRatePDB.B115200:
          return SupportedBaudrates.Baud_115200;
        default:
          throw new ArgumentOutOfRangeException(nameof(@this), @this, null);
      }
    }
  }
}
