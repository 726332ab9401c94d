/*
 * Acts as the Burn bootstrapper application. Run first stores a session timestamp and two
 * timestamped runtime log paths in engine variables, then reads the registry to set the
 * ShouldInstall variables for the x64 .NET 8 and ASP.NET Core 8 runtimes. In passive or silent
 * mode it calls detect, plan and apply itself with the command-line action; otherwise it builds
 * MainViewModel, runs detection and hosts the WPF window, then copies a log file into the install
 * log folder and quits.
 */
using FPBootstrapper.ViewModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FPBootstrapper
{
    public class CustomBA : BootstrapperApplication
    {
        /// <summary>
        /// Set in Run to the dispatcher of the thread that calls Run, which is also the thread that
        /// later runs the WPF window.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }
        /// <summary>
        /// Threshold for both x64 runtimes in DetectDotnet8SharedHost: a version equal to or above
        /// it counts as sufficient.
        /// </summary>
        private readonly Version targetVersion = new Version("8.0.17");
        private readonly Constants constants = new Constants();

        /// <summary>
        /// Copies the file named by a per-package log variable into the install log folder under
        /// the same file name, overwriting an older copy. Folder creation and copy share the try,
        /// so either failure is only logged.
        /// </summary>
        private void CustomLogLocation()
        {
            string sourcePath = Engine.StringVariables["WixBundleLog_CyvaVik_Forward_Proxy"];
            try
            {
                if (!Directory.Exists(constants.InstallLogFilePath))
                {
                    Directory.CreateDirectory(constants.InstallLogFilePath);
                    Engine.Log(LogLevel.Standard, $"Created log directory: {constants.InstallLogFilePath}");
                }
                string destinationPath = Path.Combine(constants.InstallLogFilePath, Path.GetFileName(sourcePath));
                File.Copy(sourcePath, destinationPath, true);
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, $"Failed to create log directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Called first in Run. The timestamp is local time, 14 digits from year to second, and
        /// both runtime log file names carry it, so they match one session.
        /// </summary>
        private void SetParamsForLogging()
        {
            string dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            Engine.StringVariables["SessionTimeStamp"] = dateTime;

            Directory.CreateDirectory(constants.InstallLogFilePath);

            string dotNetLogFile = Path.Combine(constants.InstallLogFilePath, "DotNet8Runtime_" + dateTime + ".log");
            Engine.StringVariables["DOTNETSESSIONSTAMPEDLOG"] = dotNetLogFile;

            string aspNetLogFile = Path.Combine(constants.InstallLogFilePath, "AspNet8CoreRuntimeInstallLog_" + dateTime + ".log");
            Engine.StringVariables["ASPNETSESSIONSTAMPEDLOG"] = aspNetLogFile;
        }

        /// <summary>
        /// Reads the "Version" value of the registry key, or of the first of its subkeys that has one
        /// </summary>
        /// <param name="path">Path where the registry subkey is located</param>
        /// <param name="view">Registry View i.e, Registry64 or Registry32</param>
        private Version GetVersionFromRegistry(string path, RegistryView view)
        {
            try
            {
                // OpenBaseKey with an explicit view reads the 64-bit or 32-bit hive as asked,
                // whatever this process's own bitness; a missing subkey gives null.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(path))
                {
                    if (key != null)
                    {
                        // The as cast skips non-string values, so a DWORD Version, or no Version
                        // at all, falls through to the subkeys.
                        var versionString = key.GetValue("Version") as string;
                        if (!string.IsNullOrEmpty(versionString))
                        {
                            // new Version throws on text it cannot parse, such as a -preview
                            // suffix; the catch below turns that into a logged null.
                            return new Version(versionString);
                        }
                        // Subkeys are tried in the order the registry lists them and the first
                        // non-empty Version wins, so with several versioned subkeys the result
                        // need not be the highest.
                        foreach (string subkeyName in key.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = key.OpenSubKey(subkeyName))
                            {
                                if (subKey != null)
                                {
                                    versionString = subKey.GetValue("Version") as string;
                                    if (!string.IsNullOrEmpty(versionString))
                                    {
                                        return new Version(versionString);
                                    }
                                }
                            }
                        }
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, $"Error reading version from {path}: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Writes ShouldInstallDotNetRuntime and ShouldInstallAspNetCoreRuntime as 1 or 0. The
        /// decision uses only the x64 results; the x86 lookups are made and logged but change
        /// nothing.
        /// </summary>
        private void DetectDotnet8SharedHost()
        {
            // Check x64 registry paths
            Version dotnetVersion64 = GetVersionFromRegistry(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost", RegistryView.Registry64);
            Version aspNetVersion64 = GetVersionFromRegistry(@"SOFTWARE\Microsoft\ASP.NET Core\Shared Framework\v8.0", RegistryView.Registry64);

            // Check x86 registry paths
            Version dotnetVersion86 = GetVersionFromRegistry(@"SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedhost", RegistryView.Registry32);
            Version aspNetVersion86 = GetVersionFromRegistry(@"SOFTWARE\WOW6432Node\Microsoft\ASP.NET Core\Shared Framework\v8.0", RegistryView.Registry32);

            // Determine installation status for x64
            bool isDotnetInstalled64 = dotnetVersion64 != null;
            bool isAspNetCoreInstalled64 = aspNetVersion64 != null;
            // Strictly greater: a runtime at exactly the target is installed but not higher.
            bool isDotnetVersionHigher64 = isDotnetInstalled64 && dotnetVersion64 > targetVersion;
            bool isAspNetCoreVersionHigher64 = isAspNetCoreInstalled64 && aspNetVersion64 > targetVersion;
            // True when missing or older than the target. Example with target 8.0.17: missing or
            // 8.0.11 gives true, while 8.0.17 and 8.0.20 give false.
            bool isDotnetInstalledBelowTarget = !isDotnetInstalled64 || dotnetVersion64 < targetVersion;
            bool isAspNetCoreInstalledBelowTarget = !isAspNetCoreInstalled64 || aspNetVersion64 < targetVersion;
            // XOR: true when exactly one of the two x64 runtimes was found, false when both or
            // neither were.
            bool isOneRuntimeInstalledAndOtherNot64 = isDotnetInstalled64 ^ isAspNetCoreInstalled64;
            bool isEitherRuntimeHigher64 = isDotnetVersionHigher64 || isAspNetCoreVersionHigher64;

            // Log x86 versions if available (currently not used for install decision)
            if (dotnetVersion86 != null)
            {
                Engine.Log(LogLevel.Standard, $"DotNet 8.0 Runtime x86 version {dotnetVersion86} is installed (ignored for install decision).");
            }
            if (aspNetVersion86 != null)
            {
                Engine.Log(LogLevel.Standard, $"ASP.NET Core 8 x86 Shared Host version {aspNetVersion86} is installed (ignored for install decision).");
            }

            // Determine installation needs for x64
            if (isDotnetInstalledBelowTarget)
            {
                Engine.Log(LogLevel.Standard, $"DotNet 8.0 Runtime x64 not found. Will install.");
                Engine.StringVariables["ShouldInstallDotNetRuntime"] = "1";
            }
            else
            {
                Engine.Log(LogLevel.Standard, $"DotNet 8.0 Runtime x64 version {dotnetVersion64} is already installed and meets the target version {targetVersion}. No installation needed.");
                Engine.StringVariables["ShouldInstallDotNetRuntime"] = "0";
            }

            if (isAspNetCoreInstalledBelowTarget)
            {
                Engine.Log(LogLevel.Standard, $"ASP.NET Core 8 x64 Shared Host not found. Will install.");
                Engine.StringVariables["ShouldInstallAspNetCoreRuntime"] = "1";
            }
            else
            {
                Engine.Log(LogLevel.Standard, $"ASP.NET Core 8 x64 Shared Host version {aspNetVersion64} is already installed and meets the target version {targetVersion}. No installation needed.");
                Engine.StringVariables["ShouldInstallAspNetCoreRuntime"] = "0";
            }

            // Handle specific cases for x64
            if (isOneRuntimeInstalledAndOtherNot64 && isEitherRuntimeHigher64)
            {
                // Overrides the two decisions above. Example: .NET at 8.0.20 with ASP.NET Core
                // missing first sets 0 and 1; here both are forced to 1.
                Engine.Log(LogLevel.Standard, $"One of the runtime versions is higher than {targetVersion}. Will install both runtimes to avoid installation failure.");
                Engine.StringVariables["ShouldInstallDotNetRuntime"] = "1";
                Engine.StringVariables["ShouldInstallAspNetCoreRuntime"] = "1";
            }
        }

        protected override void Run()
        {
            // Runs before any detection, so the timestamp and log path variables are set from the
            // start.
            SetParamsForLogging();
            Engine.Log(LogLevel.Standard, "Custom bootstrapper application started.");
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            if (Command.Display == Display.Passive || Command.Display == Display.None)
            {
                Engine.Log(LogLevel.Verbose, $"Running in silent mode.");
                // Hooked to DetectBegin so the ShouldInstall variables are written during
                // detection, before Plan is called below.
                DetectBegin += (sender, args) => { DetectDotnet8SharedHost(); };
                Engine.Detect();
                Command.GetCommandLineArgs();
                Engine.Plan(Command.Action);
                Engine.Apply(IntPtr.Zero);
                Engine.Quit(0);
                switch (Command.Action)
                {
                    case LaunchAction.Layout:
                    case LaunchAction.Uninstall:
                    case LaunchAction.Cache:
                    case LaunchAction.Install:
                    case LaunchAction.Modify:
                    case LaunchAction.Repair:
                    case LaunchAction.UpdateReplace:
                    case LaunchAction.UpdateReplaceEmbedded:
                        try
                        {
                            Engine.Detect(IntPtr.Zero);
                        }
                        catch (Win32Exception)
                        {
                        }
                        break;
                }
                return;
            }
            // Created before detection so its DetectPackageComplete handler is already subscribed
            // when the engine reports packages.
            var viewModel = new MainViewModel(this);
            DetectDotnet8SharedHost();
            viewModel.Bootstrapper.Engine.Detect();
            Application app = new Application();
            var mainWindow = new MainWindow { DataContext = viewModel };
            // Closing the window shuts the application down, which ends app.Run and returns
            // control to the lines below.
            mainWindow.Closed += (sender, args) => { app.Shutdown(); };
            app.Run(mainWindow);
            // Only the windowed path copies the log, and only after the window has closed.
            CustomLogLocation();
            // The exit code is 0 whatever the outcome of the operation.
            Engine.Quit(0);
        }
    }
}
