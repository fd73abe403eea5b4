/*
 * Drives a Heidelberg charge point that speaks Modbus over IP to the endpoint taken from its
 * parameters. Its connection check does nothing. ReInitIpConnections rebuilds the shared
 * modbusMaster: it disposes any existing master, creates a new one, and reports any failure as
 * ComponentNotReachableException.
 */
using System.Net;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;

namespace HardwareComponents.ChargePoints.Implementations;

public sealed class ChargePointHeidelbergConnectHome : ChargePointHeidelbergBase
{
    private readonly IPEndPoint _ipEndPoint;

    /// <summary>
    /// Construct charge point element with given number of phases.
    /// </summary>
    public ChargePointHeidelbergConnectHome(ChargePointParameters p,
        IScheduler scheduler = default,
        ITimer connectingTimer = default,
        IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = default,
        IExternalPhaseSwitcher phaseSwitcher = default)
        : base(p, scheduler: scheduler, connectingTimer: connectingTimer, setpointZeroCurrentManager: setpointZeroCurrentManager, phaseSwitcher: phaseSwitcher)
    {
        _ipEndPoint = p.EndPoint;
    }

    /// <summary>
    /// Nothing is checked here; the IP master is created and replaced in ReInitIpConnections.
    /// </summary>
    protected override void CheckModbusConnection()
    {
    }

    public override void ReInitIpConnections()
    {
        if (modbusMaster != null)
        {
            // The previous master is disposed before a new one is created, so the old connection
            // is not left open.
            modbusMaster.Dispose();
            modbusMaster = null;
        }

        try
        {
            modbusMaster = modbusCommManager.CreateModbusIP(new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port), false));

        }
        catch (System.Exception e)
        {
            // Any creation error is rethrown as one exception type, with the original kept as the
            // inner exception.
            throw new ComponentNotReachableException("Connecting to charge point failed", e);
        }

        // A null result without an exception also counts as unreachable.
        if (modbusMaster == null) throw new ComponentNotReachableException("ModbusMaster instance is null");
    }

}
