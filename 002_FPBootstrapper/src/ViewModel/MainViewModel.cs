/*
 * Turns bootstrapper engine events into bindable state for the installer window. A detected main
 * package switches the view into uninstall mode and reloads the install folder, log folder and
 * port from engine variables. The install/uninstall command sets IsBusy, writes those three
 * variables when installing, and calls Plan; OnPlanComplete then calls Apply, and OnApplyComplete
 * shows the result and clears IsBusy on success. Cache and execute progress events feed Progress
 * and the PackageDetails text.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace FPBootstrapper.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public BootstrapperApplication Bootstrapper { get; private set; }
        /// <summary>
        /// Static, so it is set up before the instance field initializers below read its default
        /// paths.
        /// </summary>
        public static Constants Constants { get; private set; } = new Constants();
        private string packageDetails = string.Empty;
        private string selectedFolder = string.Empty;
        /// <summary>
        /// Starts at the default path; the folder dialog replaces it, and so does the stored value
        /// when the package is detected.
        /// </summary>
        private string installLocation = Constants.DefaultInstallLocation ?? string.Empty;
        private string logLocation = Constants.ServiceLogFilePath ?? string.Empty;
        /// <summary>
        /// Default port, sent as LISTENPORT on install unless the user changes it; detection
        /// overwrites it with the stored value.
        /// </summary>
        private int listenPort = 52081;
        private bool isInstalled;
        private bool isBusy;
        private bool isStackPanelBusy;
        private bool isCloseButtonVisible;
        private int cacheProgress;
        private int executeProgress;
        private int progress = 0;

        public RelayCommand InstallOrUninstallCommand { get; private set; }
        public RelayCommand CloseApplicationCommand { get; private set; }
        public System.Windows.Input.ICommand SelectFolderCommand { get; private set; }

        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            Bootstrapper = bootstrapper;
            // Handlers are attached here, and Run creates this object before calling Detect, so no
            // detection report is missed.
            Bootstrapper.ApplyComplete += OnApplyComplete;
            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            Bootstrapper.PlanComplete += OnPlanComplete;
            Bootstrapper.CacheAcquireProgress += (sender, args) =>
            {
                cacheProgress = args.OverallPercentage;
                // Progress is the integer average of the cache and execute percentages. For
                // example, cache 100 and execute 50 give 75, and it reaches 100 only when both do.
                Progress = (cacheProgress + executeProgress) / 2;
            };
            Bootstrapper.ExecuteProgress += (sender, args) =>
            {
                if (IsInstalled)
                {
                    // One line is appended per progress event, so the text grows for the whole
                    // run; the window code-behind scrolls it to the end.
                    PackageDetails += $"Uninstalling: {args.PackageId}, Progress: {args.OverallPercentage}%\n";
                }
                else
                {
                    PackageDetails += $"Installing: {args.PackageId}, Progress: {args.OverallPercentage}%\n";
                }
                executeProgress = args.OverallPercentage;
                Progress = (cacheProgress + executeProgress) / 2;
            };
            // Shutting down the WPF application ends app.Run in the bootstrapper's Run.
            CloseApplicationCommand = new RelayCommand(() => Application.Current.Shutdown(), false);
            InstallOrUninstallCommand = new RelayCommand(() =>
            {
                // Set first so the command's can-execute turns false and a second click cannot
                // start another plan.
                this.IsBusy = true;
                if (IsInstalled)
                {
                    // Uninstall plans with whatever values the engine already holds; nothing is
                    // written.
                    Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
                }
                else
                {
                    // Written before Plan so the planned install uses the folders and port on
                    // screen; the port goes in as decimal text.
                    Bootstrapper.Engine.StringVariables["INSTALLDIR"] = InstallLocation;
                    Bootstrapper.Engine.StringVariables["LOGDIR"] = LogLocation;
                    Bootstrapper.Engine.StringVariables["LISTENPORT"] = ListenPort.ToString();
                    Bootstrapper.Engine.Plan(LaunchAction.Install);
                }
            }, () => !IsBusy, false);
            // The command parameter selects which location the chosen folder replaces: Install or
            // Log.
            SelectFolderCommand = new RelayCommand<string>(SelectFolder, false);
        }

        public bool IsInstalled
        {
            get { return isInstalled; }
            set
            {
                isInstalled = value;
                RaisePropertyChanged(nameof(IsInstalled));
            }
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                isBusy = value;
                RaisePropertyChanged(nameof(IsBusy));
                // The install command's can-execute reads IsBusy. Burn's engine thread sets it too,
                // so the command is refreshed through the dispatcher.
                Application.Current.Dispatcher.InvokeAsync(() => InstallOrUninstallCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Set to true when detection finds the package, and never cleared in this class.
        /// </summary>
        public bool IsStackPanelBusy
        {
            get
            {
                return isStackPanelBusy;
            }
            set
            {
                isStackPanelBusy = value;
                RaisePropertyChanged(nameof(IsStackPanelBusy));
            }
        }

        public string PackageDetails
        {
            get
            {
                return packageDetails;
            }
            set
            {
                packageDetails = value;
                RaisePropertyChanged(nameof(PackageDetails));
            }
        }

        public string SelectedFolder
        {
            get
            {
                return selectedFolder;
            }
            set
            {
                selectedFolder = value;
                RaisePropertyChanged(nameof(SelectedFolder));
            }
        }

        /// <summary>
        /// Set to true only on a successful apply; after a failure it stays as it was.
        /// </summary>
        public bool IsCloseButtonVisible
        {
            get
            {
                return isCloseButtonVisible;
            }
            set
            {
                isCloseButtonVisible = value;
                RaisePropertyChanged(nameof(IsCloseButtonVisible));
            }
        }

        public string InstallLocation
        {
            get
            {
                return installLocation;
            }
            set
            {
                installLocation = value;
                RaisePropertyChanged(nameof(InstallLocation));
            }
        }
        public string LogLocation
        {
            get
            {
                return logLocation;
            }
            set
            {
                logLocation = value;
                RaisePropertyChanged(nameof(LogLocation));
            }
        }
        public int ListenPort
        {
            get
            {
                return listenPort;
            }
            set
            {
                // Zero and negative values are ignored without notice: the old port stays and no
                // change is raised, so setting 0 leaves 52081.
                if (value > 0)
                {
                    listenPort = value;
                    RaisePropertyChanged(nameof(ListenPort));
                }
            }
        }
        public int Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged(nameof(Progress));
            }
        }

        /// <summary>
        /// Shows the dialog modally; Cancel, or a folderType other than Install or Log, leaves both
        /// locations unchanged.
        /// </summary>
        private void SelectFolder(string folderType)
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                var result = folderDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    if (folderType == "Install")
                    {
                        InstallLocation = folderDialog.SelectedPath;
                    }
                    else if (folderType == "Log")
                    {
                        LogLocation = folderDialog.SelectedPath;
                    }
                }
            }
        }

        /// <summary>
        /// Success means a status of exactly 0. Both branches post their message box to the UI
        /// dispatcher, because this handler runs on the engine's thread.
        /// </summary>
        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            if (e.Status == 0)
            {
                IsCloseButtonVisible = true;
                Progress = 100;
                IsBusy = false;
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.MessageBox.Show("Operation completed successfully!", "Confirmation", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            } 
            else
            {
                // On failure IsBusy is left true, so the command stays disabled, and
                // InstallationCompleted is stored as false in the application's properties.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.MessageBox.Show("Operation Failed!", "Confirmation", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                Application.Current.Properties["InstallationCompleted"] = false;
            }
        }

        /// <summary>
        /// Only this package id in state Present switches the view to uninstall mode; other
        /// packages and states change nothing.
        /// </summary>
        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if (e.PackageId == "CyvaVik_Forward_Proxy" && e.State == PackageState.Present)
            {
                PackageDetails += $"Detected Package: {e.PackageId}, State: {e.State}\n";
                IsInstalled = true;
                IsStackPanelBusy = true;
                // FormatString expands the bracketed name to the value of that engine variable.
                InstallLocation = Bootstrapper.Engine.FormatString("[INSTALLDIR]");
                LogLocation = Bootstrapper.Engine.FormatString("[LOGDIR]");
                // Int32.Parse throws if the variable is empty or not a number, and nothing here
                // catches it.
                ListenPort = Int32.Parse(Bootstrapper.Engine.StringVariables["LISTENPORT"]);
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A non-negative HRESULT means success. Apply starts straight after planning with no
            // further prompt. A failed plan clears IsBusy, so the user can try again.
            if (e.Status >= 0)
            {
                // IntPtr.Zero passes no parent window handle, the same as the unattended path in
                // Run.
                Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
            else
            {
                IsBusy = false;
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.MessageBox.Show("Operation Failed!", "Confirmation", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }
    }
}
