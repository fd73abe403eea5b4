/*
 * Gives a register width's size in bits as its numeric enum value times 16, so 2 gives 32.
 */
namespace EChargeIIApp.ETSConfiguration.Extensions
{
  public static class RegisterWidthTypeExtensions
  {
    public static uint Bits(this EtsChargePoint.RegisterWidthType @this)
    {
      return (byte)@this * 16u;
    }
  }
}
