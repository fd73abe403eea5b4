/*
 * Reports whether an SD card is available and where it lives, using development settings when not
 * running on Linux and a live check on the device otherwise. On Linux the presence check runs the
 * mount command, reads its whole standard output and looks for the fixed mount point "/opt/card",
 * the same path GetSdCardPath returns there.
 */
using System;
using System.Diagnostics;
using MethodBase = System.Reflection.MethodBase;

namespace CyvaBex.InformationProvider
{
    static class SdCardInformationProvider
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Nothing is cached: on Linux each read starts a new process, and the read can throw
        /// because IsSdCardPresentOnDevice rethrows after logging.
        /// </summary>
        public static bool IsSdCardPresent
        {
            get
            {
                return CheckSdCard();
            }
        }

        public static string GetSdCardPath()
        {
            if (Helper.IsRunningOnLinux() == false)
            {
                return Properties.Settings.Default.ConfigSDCardPathDevelopment;
            }
            return "/opt/card";
        }

        private static bool CheckSdCard()
        {
            if (Helper.IsRunningOnLinux() == false)
            {
                return IsSdCardPresentOnWindows();
            }
            return IsSdCardPresentOnDevice();
        }

        /// <summary>
        /// If the setting cannot be read, for example because its value cannot be converted to
        /// bool, the failure is logged and treated as no card instead of being passed on.
        /// </summary>
        private static bool IsSdCardPresentOnWindows()
        {
            try
            {
                return Properties.Settings.Default.ConfigSDCardPresentDevelopment;
            }
            catch (Exception ex)
            {
                Log.Error("No value, or a wrong value, is given to the variable ConfigSDCardPresentDevelopment in the CyvaBex.exe.config!" + ex.Message);
                return false;
            }
        }

        private static bool IsSdCardPresentOnDevice()
        {
            try
            {
                var output = string.Empty;

                using (var p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden,

                        // Information: if the file mount for some reason is missing this
                        // will produce an Win32Exception with 'Win32Exception (0x80004005): The system cannot find the file specified'!
                        FileName = "mount"
                    };
                    if (p.Start() == false)
                    {
                        Log.Info("failed to start process to indicate the presence of the SD card");
                        return false;
                    }

                    // Output is read to the end before WaitForExit, so the child cannot block on a
                    // full output pipe while this thread waits for it to exit.
                    output = p.StandardOutput.ReadToEnd();

                    p.WaitForExit();
                }

                // This is a plain substring test, so any mount line containing "/opt/card",
                // including a longer path that starts with it, counts as present.
                return output.Contains("/opt/card");
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Could not indicate SD card state! {0}", ex));
                throw;
            }
        }
    }
}
