/*
 * Collects CO ids during setup and, in ExecuteInitialization, sends a value read request for each
 * one through the app connector, in the order they were added. A null connector is logged at
 * construction and makes ExecuteInitialization return without sending anything. A failure for one
 * id is logged as a warning and does not stop the requests for the remaining ids.
 */
using IIscAppLoaderInterfaces;
using log4net;
using System;
using System.Collections.Generic;

namespace EChargeIIApp
{
    public class ValueInitializationHandler
    {
        /// <summary>
        /// The logger is named after IscApp, so these messages appear under that logger rather than
        /// under this class.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(IscApp).FullName);
        private readonly IIscAppConnector _appConnector;
        private readonly IList<uint> _coList = new List<uint>();

        public ValueInitializationHandler(IIscAppConnector appConnector)
        {
            _appConnector = appConnector;
            if (appConnector == null)
            {
                Logger.Error("App connector instance is null.");
            }
        }

        public void AddInitializeCo(uint coId)
        {
            try
            {
                // Duplicates are not filtered, so an id added twice is requested twice.
                _coList.Add(coId);
                Logger.Debug($"AddInitializeCo: CO ID {coId} added.");
            }
            catch (NotSupportedException)
            {
                Logger.Error($"Invoked method is not supported, so add CO ID {coId} failed.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error($"Add CO ID {coId} failed with exception {ex.Message}");
                throw;
            }
        }

        public void ExecuteInitialization()
        {
            if (_appConnector == null)
            {
                Logger.Error("App connector instance is null, so ignore initialization.");
                return;
            }
            foreach (var coId in _coList)
            {
                try
                {
                    _appConnector?.SendValueReadRequest(coId);
                    Logger.Debug($"ExecuteInitialization: value read request for co ID {coId} was send.");
                }
                catch (ArgumentOutOfRangeException)
                {
                    Logger.Warn($"ExecuteInitialization: The CO number {coId} is outside of the supported range.");
                }
                catch (Exception e)
                {
                    Logger.Warn($"ExecuteInitialization: value read request for co ID {coId} failed with exception {e.Message}");
                }
            }
        }
    }
}
