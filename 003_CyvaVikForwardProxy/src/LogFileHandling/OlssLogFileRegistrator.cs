/*
 * Registers log files with a LogManager from a diagnostics assembly loaded from the GAC, reached
 * only through reflection. The constructor loads the assembly and looks up the WriterType enum,
 * the LogManager type, and its DeclareWriter and RemoveWriter methods. It logs a warning and stops
 * at the first one it cannot find. RegisterLogFile does nothing unless DeclareWriter was found.
 * Otherwise it drops any writer with the same id, turns the file path into a wildcard pattern, and
 * declares the writer with it.
 */
using Serilog;
using System.Globalization;
using System.Reflection;
using System;
using System.IO;

namespace CyvaVikForwardProxy.LogFileHandling
{
    public class OlssLogFileRegistrator : ILogFileRegistrator
    {
        private const string ClassName = "OlssLogFileRegistrator";
        internal const string DiagnosticsAssemblyName = "Agilent.CyvaVik.Diagnostics";

        /// <summary>
        /// These stay null when the constructor returns early; RegisterLogFile checks
        /// _declareWriterMethod before using any of them.
        /// </summary>
        private readonly MethodInfo? _declareWriterMethod;
        private readonly MethodInfo? _removeWriterMethod;
        private readonly Type? _writerEnumType;

        private readonly ILogger _logger;

        public OlssLogFileRegistrator(ILogger logger)
        {
            _logger = logger;
            var diagnostics = AssemblyLoader.LoadFromGac(DiagnosticsAssemblyName);

            if (diagnostics == null)
            {
                _logger.Warning($"OlssLogFileRegistrator - assembly '{DiagnosticsAssemblyName}' not found in GAC");
                return;
            }

            _writerEnumType = diagnostics.GetType($"{DiagnosticsAssemblyName}.WriterType");

            if (_writerEnumType == null)
            {
                _logger.Warning($"OlssLogFileRegistrator - type '{DiagnosticsAssemblyName}.WriterType' not found in assembly '{DiagnosticsAssemblyName}'");
                return;
            }

            var logManager = diagnostics.GetType($"{DiagnosticsAssemblyName}.LogManager");

            if (logManager == null)
            {
                _logger.Warning($"OlssLogFileRegistrator - type '{DiagnosticsAssemblyName}.LogManager' not found in assembly '{DiagnosticsAssemblyName}'");
                return;
            }

            // The parameter type array must match exactly, including the enum type from the loaded
            // assembly, or GetMethod returns null.
            _declareWriterMethod = logManager.GetMethod("DeclareWriter", [typeof(string), _writerEnumType, typeof(string)]);
            if (_declareWriterMethod == null)
            {
                _logger.Warning($"OlssLogFileRegistrator - method 'DeclareWriter' not found in assembly '{DiagnosticsAssemblyName}'");
                return;
            }

            _removeWriterMethod = logManager.GetMethod("RemoveWriter", [typeof(string)]);
            if (_removeWriterMethod == null)
            {
                _logger.Warning($"OlssLogFileRegistrator - method 'RemoveWriter' not found in assembly '{DiagnosticsAssemblyName}'");
                return;
            }

            _logger.Information($"OlssLogFileRegistrator - OLSS LogManager infrastructure initialized");
        }

        public void RegisterLogFile(string writerId, string logFile, LogWriterType writeType)
        {
            if (_declareWriterMethod == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(logFile))
            {
                return;
            }

            // Maps the local LogWriterType to the WriterType member with the same name, e.g.
            // RollingFileWriter; Enum.Parse throws ArgumentException if no member has that name.
            var writerType = Enum.Parse(_writerEnumType!, writeType.ToString());

            if (writerType == null)
            {
                var errorMsg = $"OlssLogFileRegistrator - type 'FileWriter' not found in assembly '{DiagnosticsAssemblyName}'";
                _logger.Error(errorMsg);
                throw new Exception(errorMsg);
            }

            // Removing first lets a repeated registration with the same id replace the earlier
            // writer; any exception from removal is ignored.
            try
            {
                _removeWriterMethod!.Invoke(null, [writerId]);
            }
            catch { }

            // Example: "%ProgramData%\Agilent\LogFiles\ForwardProxy.log" expands to
            // "C:\ProgramData\Agilent\LogFiles\ForwardProxy.log" and yields the pattern
            // "C:\ProgramData\Agilent\LogFiles\ForwardProxy*.log", with the wildcard placed
            // between name and extension.
            logFile = Environment.ExpandEnvironmentVariables(logFile);
            var directory = Path.GetDirectoryName(logFile);
            var fileName = Path.GetFileNameWithoutExtension(logFile);
            var extension = Path.GetExtension(logFile);
            var fileNameParam = $"{directory}\\{fileName}*{extension}";

            // Invariant culture keeps the init string independent of the machine's regional
            // settings.
            var initString = string.Format(CultureInfo.InvariantCulture, "filename={0};enable=true", fileNameParam);
            // The target is null because DeclareWriter is looked up and called as a static method.
            _declareWriterMethod.Invoke(null, [writerId, writerType, initString]);

            _logger.Information($"{ClassName} - register log file: '{fileNameParam}' as type '{writerType}'");
        }
    }
}
