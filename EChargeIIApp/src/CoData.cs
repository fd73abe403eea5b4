/*
 * Declares two internal enums: the outcome of a sanity check, and the transport kinds serial and
 * IP with an Unknown fallback.
 */
using HardwareComponents.Interfaces.ChargePoints;
using UnitValues;
using EChargeIIApp.Converters;
using EChargeIIApp.Tools;
using EChargeIIApp.Values;
using HardwareComponents.Interfaces;

namespace EChargeIIApp
{
    internal enum SanityCheckResult
    {
        Passed,
        Failed
    }

    internal enum TransportType
    {
        Serial,
        IP,
        Unknown
    }
}
