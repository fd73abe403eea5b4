/*
 * Finds the serial interface to use. Off Linux, both the port name and its presence come from the
 * SerialInterfaceDevelopment setting, and an empty value means no port. On Linux it probes /dev
 * for ttyUSB device files.
 */
using System.IO;
using System.Linq;
using MethodBase = System.Reflection.MethodBase;

namespace CyvaBex.InformationProvider
{
    static class SerialInterfaceInfoProvider
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsSerialPortPresent
        {
            get
            {
                return SerialPortPresent();
            }
        }

        public static string GetSerialPortName()
        {
            if (Helper.IsRunningOnLinux() == false)
            {
                return Properties.Settings.Default.SerialInterfaceDevelopment;
            }
            return GetDeviceSerialPortName();
        }

        /// <summary>
        /// Tries /dev/ttyUSB0 through /dev/ttyUSB50 in order (51 names) and returns the first one
        /// that exists. If none exists it returns an empty string, which callers must treat as no
        /// port.
        /// </summary>
        private static string GetDeviceSerialPortName()
        {
            var fixedOrNthUsbDevice = 0;
            while (fixedOrNthUsbDevice <= 50)
            {
                var deviceNameByIscApp = string.Format("/dev/ttyUSB{0}", fixedOrNthUsbDevice);
                if ( File.Exists(deviceNameByIscApp) )
                {
                    Log.Info(string.Format("Serial device name: {0}", deviceNameByIscApp));
                    return deviceNameByIscApp;
                }
                ++fixedOrNthUsbDevice;
            }
            Log.Info("No /dev/ttyUSB is found");
            return string.Empty;
        }

        private static bool SerialPortPresent()
        {
            if (Helper.IsRunningOnLinux() == false)
            {
                return !string.IsNullOrEmpty(Properties.Settings.Default.SerialInterfaceDevelopment);
            }
            return IsSerialPortPresentOnDevice();
        }

        /// <summary>
        /// Any file under /dev, searched recursively, whose name starts with ttyUSB counts, so this
        /// test is broader than the fixed 0 to 50 probe in GetDeviceSerialPortName.
        /// </summary>
        private static bool IsSerialPortPresentOnDevice()
        {
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            return Directory.Exists("/dev")
                   && Directory.GetFiles("/dev", "ttyUSB*", SearchOption.AllDirectories).Any();
        }
    }
}
