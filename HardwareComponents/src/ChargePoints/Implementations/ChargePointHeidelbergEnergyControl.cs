/*
 * Drives a Heidelberg charge point over serial Modbus RTU at 19200 baud. Each connection check
 * fetches the master again from the communication manager. Reinitializing IP connections does
 * nothing.
 */
using HardwareComponents.Interfaces.ChargePoints;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;

namespace HardwareComponents.ChargePoints.Implementations;

public sealed class ChargePointHeidelbergEnergyControl : ChargePointHeidelbergBase
{
    /// <summary>
    /// Construct charge point element with given number of phases.
    /// </summary>
    public ChargePointHeidelbergEnergyControl(ChargePointParameters p,
        IScheduler scheduler = default,
        ITimer connectingTimer = default,
        IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = default,
        IExternalPhaseSwitcher phaseSwitcher = default)
        : base(p, scheduler: scheduler, connectingTimer: connectingTimer, setpointZeroCurrentManager: setpointZeroCurrentManager, phaseSwitcher: phaseSwitcher)
    {
    }

    protected override void CheckModbusConnection()
    {
        // Each call reassigns modbusMaster with the RTU master that the manager returns for these
        // serial settings.
        modbusMaster = modbusCommManager.GetModbusRtu(new ModbusSerialSettings(slaveBusyRetryCount: true, baud: SupportedBaudrates.Baud_19200));
        // A null master raises NullReferenceException here, whereas the IP variant raises
        // ComponentNotReachableException.
        if (modbusMaster == null) throw new System.NullReferenceException("ModbusMaster instance is null");
    }

    /// <summary>
    /// There is no IP connection to rebuild because this charge point uses a serial link.
    /// </summary>
    public override void ReInitIpConnections()
    {
    }

}
