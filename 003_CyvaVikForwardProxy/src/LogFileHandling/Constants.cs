/*
 * Shared log settings: the default folder under machine-wide application data, the configuration
 * key for the path of Serilog's first WriteTo sink, and the log file name.
 */
using System.IO;

namespace CyvaVikForwardProxy.LogFileHandling
{
    public class Constants
    {
        public static readonly string DefaultLogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Agilent\LogFiles");

        public const string SerilogConfigAccessPath = "Serilog:WriteTo:0:Args:path";

        public const string LogFileName = "ForwardProxy.log";
    }
}
