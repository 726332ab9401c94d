namespace CyvaVikForwardProxy.LogFileHandling
{
    /// <summary>
    /// Registers a log file with the platform's log collection under a writer id.
    /// </summary>
    public interface ILogFileRegistrator
    {
        void RegisterLogFile(string writerId, string logFile, LogWriterType writeType);
    }
}
