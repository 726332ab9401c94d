namespace CyvaVikForwardProxy.LogFileHandling
{
    /// <summary>
    /// Registers the application's own log files.
    /// </summary>
    public interface IAppLogFilesRegistrator
    {
        void RegisterAppLogFiles();
    }
}
