namespace CyvaVikForwardProxy.LogFileHandling
{
    /// <summary>
    /// Each name matches a member of the diagnostics library's WriterType.
    /// </summary>
    public enum LogWriterType
    {
        RollingFileWriter
    }
}
