/*
 * Decides where this app's log file lives and hands it to a log-file registrator. The path
 * defaults to the shared log folder joined with the fixed file name. The constructor replaces it
 * with the path from Serilog's first WriteTo sink when configuration supplies one.
 * RegisterAppLogFiles then passes it under the writer id "FP-App-Log" as a rolling file writer.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using System.IO;

namespace CyvaVikForwardProxy.LogFileHandling
{
    internal class FpLogFilesRegistrator : IAppLogFilesRegistrator
    {
        private readonly ILogFileRegistrator _logFileRegistrator;
        private readonly ILogger _logger;

        internal string AppLogFilePath { get; private set; } = Path.Combine(Constants.DefaultLogDirectory, Constants.LogFileName);

        public FpLogFilesRegistrator(IConfiguration configuration, ILogFileRegistrator logFileRegistrator, ILogger logger)
        {
            var path = configuration[Constants.SerilogConfigAccessPath];

            _logFileRegistrator = logFileRegistrator;
            _logger = logger;
            SetValuesFromSerilogConfig(path);
        }

        public void RegisterAppLogFiles()
        {
            _logFileRegistrator.RegisterLogFile("FP-App-Log", AppLogFilePath, LogWriterType.RollingFileWriter);
        }

        private void SetValuesFromSerilogConfig(string? path)
        {
            // A missing, empty or whitespace setting keeps the default path.
            if (!string.IsNullOrWhiteSpace(path))
            {
                AppLogFilePath = path;
            }

            _logger.Information($"CyvaVikLogFileCollector - AppLogFilePath: '{AppLogFilePath}'");
        }
    }
}
