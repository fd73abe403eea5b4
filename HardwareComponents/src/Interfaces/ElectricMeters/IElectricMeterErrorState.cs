/*
 * Gathers a meter's error flags into one HasError answer: internal, communication errors keyed by
 * identifier, and not reachable.
 */
namespace HardwareComponents.Interfaces.ElectricMeters
{
    public interface IElectricMeterErrorState
    {
        void SetInternalError(bool value);
        void SetCommErrorByIdentifier(ushort identifier, bool value);
        void SetNotReachableError(bool value);
        bool HasError { get; }
    }
}
