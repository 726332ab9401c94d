/*
 * Code-behind for the main window: keeps the details box scrolled to its newest text, opens the
 * install log folder, and shows a custom-port note.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace FPBootstrapper
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public readonly Constants Constants = new Constants();
        public MainWindow()
        {
            InitializeComponent();
        }

        private void PackageDetailsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change, so appended progress lines stay in view.
            if (sender is TextBox textBox)
            {
                textBox.ScrollToEnd();
            }
        }

        private void OpenLogFileLocation(object sender, RoutedEventArgs e)
        {
            // The ?? only guards against null; a folder that was never created leads to the
            // message box instead.
            var path = Constants.InstallLogFilePath ?? "";
            if (Directory.Exists(path))
            {
                Process.Start("explorer.exe", path);
            }
            else
            {
                MessageBox.Show("The log directory does not exist.");
            }
        }

        private void ShowCustomNote(object sender, RoutedEventArgs e)
        {
            string message = "If a custom port is specified ensure it is open and available for use.";
            // The owner is the window that holds the clicked element, so the box opens modal to
            // that window.
            MessageBox.Show(Window.GetWindow(sender as DependencyObject), message, "Custom Port information", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
