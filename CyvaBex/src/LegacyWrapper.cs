using IIscAppLoaderInterfaces;

namespace CyvaBex
{
    /// <summary>
    /// Enables legacy IscApp mono to function within current system by wrapping the old interface into the new 
    /// interface and delegating calls from the new to the legacy interface.
    /// </summary>
    class LegacyWrapper : IIscAppV2
    {
        private readonly IIscApp _legacyApp;

        public LegacyWrapper(IIscApp legacyApp)
        {
            _legacyApp = legacyApp;
        }

        public void Init(IIscAppConnector iscAppConn)
        {
            _legacyApp.Init(iscAppConn);
        }

        public void Run()
        {
            _legacyApp.Run();
        }

        public void Exit()
        {
            _legacyApp.Exit();
        }

        /// <summary>
        /// reqCounter is not passed on because the legacy interface takes no counter.
        /// </summary>
        public object GetValue(uint coId, uint reqCounter)
        {
            return _legacyApp.GetValue(coId);
        }

        public void OnValueReceived(uint coId, object value, uint reqCounter)
        {
            // Same here: reqCounter is dropped when delegating to the legacy app.
            _legacyApp.OnValueReceived(coId, value);
        }
    }
}
