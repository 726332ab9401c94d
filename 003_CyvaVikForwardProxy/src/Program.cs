/*
 * Runs a forward proxy that can be hosted as a Windows service. Main only builds and runs the app.
 * CreateApp wires Serilog from configuration, the log file registrators and the telemetry
 * consumers, then builds the app, registers its log files and hands every request to the forwarder
 * through one shared client.
 */
using System.Net;
using CyvaVikForwardProxy.LogFileHandling;
using CyvaVikForwardProxy.Metrics;
using Serilog;
using Yarp.ReverseProxy.Forwarder;

namespace CyvaVikForwardProxy
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateApp(args).Run();
        }

        /// <summary>
        /// Builds the service: Serilog from configuration, the log file registration, the metrics
        /// and the forwarding of every request to its own destination.
        /// </summary>
        internal static WebApplication CreateApp(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Host.UseWindowsService();

            var logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateLogger();
            // dispose: true hands ownership of the logger to the host, which disposes it on
            // shutdown.
            builder.Host.UseSerilog(logger, dispose: true);
            builder.Services.AddSingleton<ILogger>(logger);
            builder.Services.AddSingleton<ILogFileRegistrator, OlssLogFileRegistrator>();
            builder.Services.AddSingleton<IAppLogFilesRegistrator, FpLogFilesRegistrator>();

            // The metrics consumers add to the Meters instruments without null checks, so these
            // must exist before the first counter snapshot arrives.
            Meters.Initialize();
            builder.Services.AddTelemetryConsumer<InternalLatencyMonitor>();
            builder.Services.AddMetricsConsumer<ForwarderMetricsConsumer>();
            builder.Services.AddMetricsConsumer<HttpMetricsConsumer>();
            builder.Services.AddMetricsConsumer<SocketMetricsConsumer>();
            builder.Services.AddHttpForwarder();

            var app = builder.Build();
            app.RegisterAppLogFiles();

            var forwarder = app.Services.GetRequiredService<IHttpForwarder>();
            // One client serves all requests. With no proxy, redirects, decompression or cookies,
            // responses return to the caller as the destination sent them.
            var httpClient = new HttpMessageInvoker(new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false
            });
            // A forward proxy: the client sends the absolute URI, so the request's own host is the
            // destination.
            app.Run(async context =>
                await forwarder.SendAsync(context, $"{context.Request.Scheme}://{context.Request.Host}", httpClient));

            return app;
        }
    }
}
