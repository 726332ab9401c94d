using FPBootstrapper;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn creates the bootstrapper application through this attribute.
[assembly: BootstrapperApplication(typeof(CustomBA))]
