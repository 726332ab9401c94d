using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaVikForwardProxy.LogFileHandling
{
    internal static class IAppLogFilesRegistratorExtensions
    {
        /// <summary>
        /// Call this in Program.Main as soon as possible after Host is built.
        /// </summary>
        public static void RegisterAppLogFiles(this IApplicationBuilder app)
        {
            if (app == null)
            {
                return;
            }

            // Throws if no IAppLogFilesRegistrator is registered in the container.
            app.ApplicationServices.GetService<IAppLogFilesRegistrator>()!.RegisterAppLogFiles();
        }
    }
}
