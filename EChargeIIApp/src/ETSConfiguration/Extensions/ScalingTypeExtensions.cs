/*
 * Turns a ScalingType into its power-of-ten factor, from 0.001 for Div1000 through 1.0 for Unity
 * to 1000 for Mult1000. Any other value, such as an undefined code cast from the scaling
 * parameter, throws ArgumentOutOfRangeException.
 */
using System;

namespace EChargeIIApp.ETSConfiguration.Extensions
{
  public static class ScalingTypeExtensions
  {
    public static double Factor(this EtsChargePoint.ScalingType @this)
    {
      switch (@this)
      {
        case EtsChargePoint.ScalingType.Div1000:
          return 1e-3;
        case EtsChargePoint.ScalingType.Div100:
          return 1e-2;
        case EtsChargePoint.ScalingType.Div10:
          return 1e-1;
        case EtsChargePoint.ScalingType.Unity:
          return 1.0;
        case EtsChargePoint.ScalingType.Mult10:
          return 10.0;
        case EtsChargePoint.ScalingType.Mult100:
          return 100.0;
        case EtsChargePoint.ScalingType.Mult1000:
          return 1000.0;
        default:
          throw new ArgumentOutOfRangeException(nameof(@this), @this, null);
      }
    }
  }
}
