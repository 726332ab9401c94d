/*
 * Finds and loads a library from the MSIL folder of the .NET Framework global assembly cache under
 * the Windows directory. The static constructor builds that root path once. LoadFromGac looks in
 * the subfolder named after the assembly, picks the matching DLL with the highest assembly version
 * found anywhere beneath it, and loads it into the default load context. It returns null when the
 * folder or file is absent.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace CyvaVikForwardProxy.LogFileHandling
{
    // loads external assemblies from GAC
    internal class AssemblyLoader
    {
        private static readonly string _msilGacDirectory;

        static AssemblyLoader()
        {
            _msilGacDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "Microsoft.NET",
                "assembly",
                "GAC_MSIL"
                );
        }

        public static Assembly? LoadFromGac(string assemblyName)
        {
            var assemblyFolder = Path.Combine(_msilGacDirectory, assemblyName);
            // A missing assembly folder yields null rather than an exception.
            if (!Directory.Exists(assemblyFolder))
            {
                return null;
            }

            // Searches every version subfolder and takes the file with the highest assembly version.
            var assemblyFile = Directory
                .EnumerateFileSystemEntries(assemblyFolder, $"{assemblyName}.dll", SearchOption.AllDirectories)
                .OrderByDescending(e => AssemblyName.GetAssemblyName(e).Version)
                .FirstOrDefault();

            // FirstOrDefault gives null when no file matched the name pattern.
            if (string.IsNullOrWhiteSpace(assemblyFile) || !File.Exists(assemblyFile))
            {
                return null;
            }

            return AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyFile);
        }
    }
}
