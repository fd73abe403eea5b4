using System.Collections.Generic;
using EChargeIIApp.Values;
using log4net;

namespace EChargeIIApp.Tools
{
    /// <summary>
    /// Logs the values set for a CO as its ValueLogSettings say: never, only when the value
    /// changed, or always. A CO without settings is logged at debug level.
    /// </summary>
    public class ValueLogger : IValueLogger
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ValueLogger).FullName);
        private readonly Dictionary<uint, ValueLogSettings> _logSettings = new Dictionary<uint, ValueLogSettings>();

        public void SetupLogSettings(uint coNumber, ValueLogSettings logSettings)
        {
            _logSettings[coNumber] = logSettings;
        }

        public void ExecuteLog(uint coNumber, object value, ValueSetState valueSetState)
        {
            if (!_logSettings.TryGetValue(coNumber, out var logSettings))
            {
                Logger.Debug($"CO {coNumber} (not set up): {value} ({valueSetState})");
                return;
            }

            switch (logSettings?.ValueLogType)
            {
                case ValueLogType.Always:
                case ValueLogType.ChangedOnly when valueSetState == ValueSetState.ChangedInternal || valueSetState == ValueSetState.ChangedKnx:
                    Logger.Info($"CO {coNumber}: {value} ({valueSetState})");
                    break;
            }
        }
    }
}
