/*
 * Logs values per object number using settings registered beforehand; ValueLogType offers none,
 * changed only and always.
 */
using EChargeIIApp.Values;

namespace EChargeIIApp.Tools
{
    public interface IValueLogger
    {
        void SetupLogSettings(uint coNumber, ValueLogSettings logSettings);
        void ExecuteLog(uint coNumber, object value, ValueSetState valueSetState);
    }

    public enum ValueLogType
    {
        None,
        ChangedOnly,
        Always
    }
}
