/*
 * Program entry point: sets up log4net, then parses a library file name and an optional connector
 * app address from the command line. It loads the library through a CyvaBex instance bound to that
 * address and blocks the main thread until the instance's AppState becomes Exit. The return value
 * is the process exit code: 0 after a normal exit and 1 for any failure along the way.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using log4net.Config;

using MethodBase = System.Reflection.MethodBase;

namespace CyvaBex
{
    public class IscAppLoader
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int Main(string[] args)
        {
            // The base logging configuration is applied first; the second file, if it exists, is
            // applied on top of it.
            XmlConfigurator.Configure(
              new FileInfo(ConfigurationManager.AppSettings["log4net.Config"]));
            var appLogConfigFile = new FileInfo(ConfigurationManager.AppSettings["log4netApp.Config"]);

            if (appLogConfigFile.Exists)
            {
                XmlConfigurator.Configure(appLogConfigFile);
                Log.Debug("Main(): Load additional log4net configuration file: " + appLogConfigFile.FullName);
            }

            Log.Info("Main(): pelrivik Smart Connect .NET ConnectorHost");
            var argMessage = "";

            for (var i = 1; i <= args.Length; i++)
            {
                argMessage = argMessage + "[" + i.ToString() + "]  " + args[i - 1] + "  ";
            }

            Console.WriteLine(argMessage);
            Log.Info("Main(): Parameters: " + argMessage);
            var sLibraryFilename = string.Empty;
            var ipAddressConnectorApp = string.Empty;
            try
            {
                ParseCommandLine(args, out sLibraryFilename, out ipAddressConnectorApp);
            }
            catch (Exception e)
            {
                Log.Error("Main(): Failed to parse command line: " + e.Message);
                Console.WriteLine("Main(): Failed to parse command line: " + e.Message);
                return 1;
            }

            IPAddress ipConnectorApp;
            // An empty or malformed address ends the run here, before any connection is made.
            if (!IPAddress.TryParse(ipAddressConnectorApp, out ipConnectorApp))
            {
                var message = string.Format("Main(): Failed to parse IPAddress: {0}", ipAddressConnectorApp);
                Log.Error(message);
                return 1;
            }

            try
            {
                // The instance is disposed when the block ends, including the early return when
                // Load fails.
                using (var iscAppLoader = new CyvaBex(ipConnectorApp, 52162))
                {
                    try
                    {
                        iscAppLoader.Load(sLibraryFilename);
                    }
                    catch (Exception e)
                    {
                        Log.Fatal("Main(): Failed to load app: " + e.Message);
                        return 1;
                    }

                    Log.Info("Main(): App loaded successfully");
                    try
                    {
                        // The state is checked again after every wake-up, so the loop ends only
                        // when AppStateLocker is pulsed and AppState is Exit; without a pulse the
                        // thread keeps waiting.
                        Monitor.Enter(iscAppLoader.AppStateLocker);
                        while ( iscAppLoader.AppState != AppState.Exit )
                        {
                            Monitor.Wait(iscAppLoader.AppStateLocker);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(iscAppLoader.AppStateLocker);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message);
                return 1;
            }

            return 0;
        }

        private static void ParseCommandLine(string[] args, out string sLibraryFilename, out string ipAddressConnectorApp)
        {
            if (args.Length < 1 || args.Length > 3)
            {
                throw new ArgumentException("Expected one or two arguments, got " + args.Length);
            }

            sLibraryFilename = args[0];
            ipAddressConnectorApp = "127.0.0.1";

            if (args.Length >= 2)
            {
                if (!args[1].Contains("."))
                {
                    Log.WarnFormat("Obsolete logical KNX device ID '{0}' detected. Please omit it.", args[1]);
                    if (args.Length >= 3)
                    {
                        ipAddressConnectorApp = args[2];
                    }
                }
                else
                {
                    ipAddressConnectorApp = args[1];
                }
            }

            if ( ipAddressConnectorApp == "127.0.0.1" )
            {
                Log.Info("IpAddressConnectorApp not specified, set to 127.0.0.1");
            }
        }
    }
}
