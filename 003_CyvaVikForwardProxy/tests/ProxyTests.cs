/*
 * Runs the proxy end to end. ProxyFixture starts a loopback backend that echoes the path and
 * query, then the app from Program.CreateApp with its log path redirected into a temporary folder,
 * then an HttpClient that sends every request through the proxy. ProxyTests shares one fixture
 * instance, so its log checks see what start-up wrote, and its metrics test runs against a proxy
 * that earlier requests may already have used. The other classes build their parts directly: the
 * log-file registrator with an empty configuration, and the socket metrics consumer fed hand-made
 * snapshots.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Net;
using CyvaVikForwardProxy.LogFileHandling;
using CyvaVikForwardProxy.Metrics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Xunit;
using Yarp.Telemetry.Consumption;

// The meters are static, so tests that record to them must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaVikForwardProxy.Tests
{
    /// <summary>
    /// The service as Program builds it, in front of a loopback backend that answers with the path
    /// and query it was asked for.
    /// </summary>
    public sealed class ProxyFixture : IAsyncLifetime
    {
        public string LogDirectory { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public string LogPath => Path.Combine(LogDirectory, Constants.LogFileName);
        /// <summary>
        /// Port 0 lets the operating system pick a free port, and Urls reports the bound address
        /// once the app has started.
        /// </summary>
        public WebApplication Backend { get; } = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        public WebApplication Proxy { get; private set; } = null!;
        public HttpClient Client { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            Backend.Run(context => context.Response.WriteAsync($"{context.Request.Path}{context.Request.QueryString}"));
            await Backend.StartAsync();

            // The switch overrides the path argument of the first Serilog sink, so the proxy's log
            // lands in LogDirectory.
            Proxy = Program.CreateApp(["--urls", "http://127.0.0.1:0", $"--Serilog:WriteTo:0:Args:path={LogPath}"]);
            await Proxy.StartAsync();
            // The request URL names the backend while the WebProxy routes the request via the
            // proxy, so the proxy works as a forward proxy here.
            Client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(Proxy.Urls.First()), UseProxy = true });
        }

        /// <summary>
        /// The URL must be absolute: with a proxy configured, the client sends the full backend URL
        /// in the request line to the proxy.
        /// </summary>
        public Task<string> GetThroughProxy(string pathAndQuery) => Client.GetStringAsync(Backend.Urls.First() + pathAndQuery);

        public async Task DisposeAsync()
        {
            Client.Dispose();
            // The client goes first, then the proxy, then its backend. The log folder is deleted
            // last, after both apps are disposed.
            await Proxy.DisposeAsync();
            await Backend.DisposeAsync();
            Directory.Delete(LogDirectory, true);
        }
    }

    public class ProxyTests : IClassFixture<ProxyFixture>
    {
        private readonly ProxyFixture _fixture;

        public ProxyTests(ProxyFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task ForwardsEachRequestToItsOwnDestination()
        {
            Assert.Equal("/first", await _fixture.GetThroughProxy("/first"));
            Assert.Equal("/second/page?q=1", await _fixture.GetThroughProxy("/second/page?q=1"));
        }

        [Fact]
        public void LogsToTheConfiguredFile()
        {
            // Read first: the registration at start-up, not this test, must have written it. The
            // daily rolling file carries the date before the extension.
            var logFile = Assert.Single(Directory.GetFiles(_fixture.LogDirectory, "ForwardProxy*.log"));
            // FileShare.ReadWrite allows opening the file while the running proxy's logger still
            // has it open for writing.
            using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var log = reader.ReadToEnd();
            Assert.Contains($"AppLogFilePath: '{_fixture.LogPath}'", log);
            // The test host has no diagnostics assembly in the GAC, so start-up must have logged
            // this not-found message.
            Assert.Contains($"assembly '{OlssLogFileRegistrator.DiagnosticsAssemblyName}' not found in GAC", log);

            // The cast reaches AppLogFilePath, which the interface does not expose.
            var registrator = (FpLogFilesRegistrator)_fixture.Proxy.Services.GetRequiredService<IAppLogFilesRegistrator>();
            Assert.Equal(_fixture.LogPath, registrator.AppLogFilePath);
        }

        [Fact]
        public async Task RecordsMetricsWhileRequestsPass()
        {
            var totals = new ConcurrentDictionary<string, double>();
            using var listener = new MeterListener();
            listener.InstrumentPublished = (instrument, l) =>
            {
                // Only the three meters whose instruments appear in expected are enabled.
                if (instrument.Meter.Name is Meters.ForwarderMeterName or Meters.SocketMeterName or Meters.LatencyMeterName)
                {
                    l.EnableMeasurementEvents(instrument);
                }
            };
            // The listener calls only the callback that matches an instrument's value type, so
            // long counters and double measurements each need one. Both callbacks sum values by
            // instrument name.
            listener.SetMeasurementEventCallback<long>((instrument, value, _, _) => totals.AddOrUpdate(instrument.Name, value, (_, sum) => sum + value));
            listener.SetMeasurementEventCallback<double>((instrument, value, _, _) => totals.AddOrUpdate(instrument.Name, value, (_, sum) => sum + value));
            listener.Start();

            string[] expected = ["fp_latency", "fp_socket_bytes_received", "fp_socket_bytes_sent", "fp_fw_started_requests"];
            // Counter snapshots come once a second, and the first one only sets the baseline.
            for (int i = 0; i < 60 && !expected.All(name => totals.GetValueOrDefault(name) > 0); i++)
            {
                await _fixture.GetThroughProxy($"/metrics/{i}");
                // Sixty rounds of at least 250 ms each give about 15 seconds, several one-second
                // snapshot intervals, before the assert reports what is missing.
                await Task.Delay(250);
            }

            Assert.All(expected, name => Assert.True(totals.GetValueOrDefault(name) > 0, $"{name} was not recorded"));
        }
    }

    public class LogFileRegistrationTests
    {
        [Fact]
        public void AppLogFallsBackToDefaultDirectoryWithoutConfiguredPath()
        {
            var logger = new LoggerConfiguration().CreateLogger();
            // An empty configuration gives the registrator no configured path to read.
            var registrator = new FpLogFilesRegistrator(new ConfigurationBuilder().Build(), new OlssLogFileRegistrator(logger), logger);

            Assert.Equal(Path.Combine(Constants.DefaultLogDirectory, Constants.LogFileName), registrator.AppLogFilePath);
            // Without the diagnostics assembly the registration does nothing.
            registrator.RegisterAppLogFiles();
        }
    }

    public class SocketMetricsConsumerTests
    {
        [Fact]
        public void RecordsNothingForFirstSnapshotAndTheDifferenceAfter()
        {
            // OnMetrics writes to the static Meters instruments, which this test sets up itself
            // because no app is started.
            Meters.Initialize();
            var recorded = new List<(string Name, long Value)>();
            using var listener = new MeterListener();
            listener.InstrumentPublished = (instrument, l) =>
            {
                if (instrument.Meter.Name == Meters.SocketMeterName)
                {
                    l.EnableMeasurementEvents(instrument);
                }
            };
            listener.SetMeasurementEventCallback<long>((instrument, value, _, _) => recorded.Add((instrument.Name, value)));
            listener.Start();
            var consumer = new SocketMetricsConsumer();
            var first = new SocketsMetrics { BytesReceived = 5000, BytesSent = 300, IncomingConnectionsEstablished = 2, OutgoingConnectionsEstablished = 1 };
            var second = new SocketsMetrics { BytesReceived = 7000, BytesSent = 450, IncomingConnectionsEstablished = 5, OutgoingConnectionsEstablished = 1 };

            // With no previous snapshot there is no baseline, so nothing may be recorded.
            consumer.OnMetrics(null, first);
            Assert.Empty(recorded);

            // Each value is second minus first: 7000 − 5000 = 2000, 450 − 300 = 150, 5 − 2 = 3 and
            // 1 − 1 = 0. The zero change is still recorded.
            consumer.OnMetrics(first, second);
            Assert.Equal(
                [("fp_socket_bytes_received", 2000L), ("fp_socket_bytes_sent", 150L), ("fp_socket_incoming_connections", 3L), ("fp_socket_outgoing_connections", 0L)],
                recorded);
        }
    }
}
