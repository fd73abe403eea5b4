/*
 * Holds load management settings as a plain value struct of enable flag, modes, meter details and
 * byte-sized limits, and formats most of them into a one-line text summary.
 */
namespace EChargeIIApp.ETSConfiguration {
  public struct EtsLoadManagement {
    public bool IsEnabled;
    public EtsConfiguration.LoadManagementType LoadManagementMode;
    public EtsConfiguration.DlmConnectionPhase ConnectionPhase;
    public EtsConfiguration.DlmMeterType MeterType;
    public byte MeterTypeDptCode;
    public byte Nh1Fuse;
    public byte LoadReserve;
    public byte PrioritizedChargePoint;
    public int MeterHeartbeatInterval;
    public bool MeterMonitorObject;

    public override string ToString() {
      // Words are built from fragments: IsEnabled true gives "enabled", false gives "disabled"; at
      // the end, MeterMonitorObject false inserts "out", so the text reads "without monitor
      // object".
      return "DLM " + (this.IsEnabled ? "en" : "dis") + "abled, " +
        $"phases: {this.ConnectionPhase}, " +
        $"MeterType: {this.MeterType}, " +
        $"DPT Code: {this.MeterTypeDptCode}, " +
        $"Fuse {this.Nh1Fuse}, " +
        $"Load Reserve {this.LoadReserve}, " +
        $"Prioritized Charge Point: {this.PrioritizedChargePoint}, " +
        $"Heartbeat Interval: {this.MeterHeartbeatInterval}, " +
        $"with" + (this.MeterMonitorObject ? string.Empty : "out") + " monitor object";
    }
  }
}
