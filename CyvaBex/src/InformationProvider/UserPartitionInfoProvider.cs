/*
 * Returns the root folder for app configuration and creates it first if it is missing. The folder
 * is a fixed path under /opt/userdata, or the ConfigRootPathDevelopment setting when the OS
 * version string contains "Windows".
 */
using System;
using System.IO;
using MethodBase = System.Reflection.MethodBase;


namespace CyvaBex.InformationProvider
{
    static class UserPartitionInfoProvider
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetConfigRootPath()
        {
            var configRootFolder = "/opt/userdata/iscAppConfig/1";
            if (Environment.OSVersion.ToString().Contains("Windows"))
            {
                configRootFolder = Properties.Settings.Default.ConfigRootPathDevelopment;
            }

            if (!Directory.Exists(configRootFolder))
            {
                Directory.CreateDirectory(configRootFolder);
            }

            return configRootFolder;
        }
    }
}
