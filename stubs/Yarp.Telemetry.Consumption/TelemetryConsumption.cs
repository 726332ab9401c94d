// Stand-in for the Yarp.Telemetry.Consumption package, which the package registry does not serve.
// It holds only the members that the proxy calls, and does the real listening: an EventListener on
// the runtime's System.Net.Http and System.Net.Sockets event sources and on YARP's
// Yarp.ReverseProxy source hands request events to the telemetry consumers and each second's event
// counters, as a snapshot, to the metrics consumers.
using System.Diagnostics.Tracing;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Yarp.Telemetry.Consumption;

namespace Yarp.Telemetry.Consumption
{
    /// <summary>
    /// A consumer of Yarp.ReverseProxy events; the proxy uses none of them.
    /// </summary>
    public interface IForwarderTelemetryConsumer
    {
    }

    /// <summary>
    /// A consumer of System.Net.Http events, called on the thread that wrote the event.
    /// </summary>
    public interface IHttpTelemetryConsumer
    {
        void OnRequestStart(DateTime timestamp, string scheme, string host, int port, string pathAndQuery,
            int versionMajor, int versionMinor, HttpVersionPolicy versionPolicy);

        void OnRequestHeadersStop(DateTime timestamp);
    }

    /// <summary>
    /// A consumer of the counter snapshots of one event source; previous is null for the first one.
    /// </summary>
    public interface IMetricsConsumer<TMetrics>
    {
        void OnMetrics(TMetrics? previous, TMetrics current);
    }

    /// <summary>
    /// Counters of the Yarp.ReverseProxy event source.
    /// </summary>
    public sealed class ForwarderMetrics
    {
        public long RequestsStarted { get; set; }
        public long RequestsFailed { get; set; }
        public long CurrentRequests { get; set; }
    }

    /// <summary>
    /// Counters of the System.Net.Http event source.
    /// </summary>
    public sealed class HttpMetrics
    {
        public long CurrentHttp11Connections { get; set; }
        public long CurrentHttp20Connections { get; set; }
    }

    /// <summary>
    /// Counters of the System.Net.Sockets event source, running totals since the process started.
    /// </summary>
    public sealed class SocketsMetrics
    {
        public long BytesReceived { get; set; }
        public long BytesSent { get; set; }
        public long IncomingConnectionsEstablished { get; set; }
        public long OutgoingConnectionsEstablished { get; set; }
    }

    /// <summary>
    /// Fills one snapshot from the counters of an interval and hands it on once all have arrived.
    /// </summary>
    internal sealed class MetricsCollector<TMetrics> where TMetrics : class, new()
    {
        private readonly IMetricsConsumer<TMetrics>[] _consumers;
        private readonly Dictionary<string, Action<TMetrics, long>> _counters;
        private readonly HashSet<string> _received = new();
        private TMetrics? _previous;
        private TMetrics _current = new();

        public MetricsCollector(IEnumerable<IMetricsConsumer<TMetrics>> consumers, Dictionary<string, Action<TMetrics, long>> counters)
        {
            _consumers = consumers.ToArray();
            _counters = counters;
        }

        public void OnCounter(IDictionary<string, object> counter)
        {
            var name = (string)counter["Name"];
            if (!_counters.TryGetValue(name, out var set))
            {
                return;
            }

            set(_current, Convert.ToInt64(counter["Mean"]));
            _received.Add(name);
            if (_received.Count < _counters.Count)
            {
                return;
            }

            foreach (var consumer in _consumers)
            {
                consumer.OnMetrics(_previous, _current);
            }
            _previous = _current;
            _current = new();
            _received.Clear();
        }
    }

    internal sealed class TelemetryListener : EventListener, IHostedService
    {
        private const string HttpSource = "System.Net.Http";
        private const string SocketsSource = "System.Net.Sockets";
        private const string ForwarderSource = "Yarp.ReverseProxy";

        // Initialized before the base constructor, which already reports the existing sources.
        private readonly List<EventSource> _pendingSources = new();
        private bool _started;

        private readonly IHttpTelemetryConsumer[] _httpConsumers;
        private readonly Dictionary<string, Action<IDictionary<string, object>>> _collectors;

        public TelemetryListener(
            IEnumerable<IHttpTelemetryConsumer> httpConsumers,
            IEnumerable<IMetricsConsumer<ForwarderMetrics>> forwarderConsumers,
            IEnumerable<IMetricsConsumer<HttpMetrics>> httpMetricsConsumers,
            IEnumerable<IMetricsConsumer<SocketsMetrics>> socketsConsumers)
        {
            _httpConsumers = httpConsumers.ToArray();
            _collectors = new()
            {
                [ForwarderSource] = new MetricsCollector<ForwarderMetrics>(forwarderConsumers, new()
                {
                    ["requests-started"] = (m, v) => m.RequestsStarted = v,
                    ["requests-failed"] = (m, v) => m.RequestsFailed = v,
                    ["current-requests"] = (m, v) => m.CurrentRequests = v,
                }).OnCounter,
                [HttpSource] = new MetricsCollector<HttpMetrics>(httpMetricsConsumers, new()
                {
                    ["http11-connections-current-total"] = (m, v) => m.CurrentHttp11Connections = v,
                    ["http20-connections-current-total"] = (m, v) => m.CurrentHttp20Connections = v,
                }).OnCounter,
                [SocketsSource] = new MetricsCollector<SocketsMetrics>(socketsConsumers, new()
                {
                    ["bytes-received"] = (m, v) => m.BytesReceived = v,
                    ["bytes-sent"] = (m, v) => m.BytesSent = v,
                    ["incoming-connections-established"] = (m, v) => m.IncomingConnectionsEstablished = v,
                    ["outgoing-connections-established"] = (m, v) => m.OutgoingConnectionsEstablished = v,
                }).OnCounter,
            };

            lock (_pendingSources)
            {
                _started = true;
                _pendingSources.ForEach(Enable);
            }
        }

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name is not (HttpSource or SocketsSource or ForwarderSource))
            {
                return;
            }

            lock (_pendingSources)
            {
                if (_started)
                {
                    Enable(eventSource);
                }
                else
                {
                    _pendingSources.Add(eventSource);
                }
            }
        }

        private void Enable(EventSource eventSource)
        {
            EnableEvents(eventSource, EventLevel.Informational, EventKeywords.All,
                new Dictionary<string, string?> { ["EventCounterIntervalSec"] = "1" });
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            var payload = eventData.Payload!;
            if (eventData.EventName == "EventCounters")
            {
                if (payload[0] is IDictionary<string, object> counter
                    && _collectors.TryGetValue(eventData.EventSource.Name, out var collector))
                {
                    collector(counter);
                }
            }
            else if (eventData.EventSource.Name == HttpSource && eventData.EventName == "RequestStart")
            {
                foreach (var consumer in _httpConsumers)
                {
                    consumer.OnRequestStart(eventData.TimeStamp, (string)payload[0]!, (string)payload[1]!,
                        Convert.ToInt32(payload[2]), (string)payload[3]!, Convert.ToInt32(payload[4]),
                        Convert.ToInt32(payload[5]), (HttpVersionPolicy)Convert.ToInt32(payload[6]));
                }
            }
            else if (eventData.EventSource.Name == HttpSource && eventData.EventName == "RequestHeadersStop")
            {
                foreach (var consumer in _httpConsumers)
                {
                    consumer.OnRequestHeadersStop(eventData.TimeStamp);
                }
            }
        }

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class TelemetryConsumptionExtensions
    {
        /// <summary>
        /// Registers the consumer for every telemetry consumer interface it implements.
        /// </summary>
        public static IServiceCollection AddTelemetryConsumer<TConsumer>(this IServiceCollection services)
            where TConsumer : class => services.AddConsumer<TConsumer>();

        /// <summary>
        /// Registers the consumer for every IMetricsConsumer interface it implements.
        /// </summary>
        public static IServiceCollection AddMetricsConsumer<TConsumer>(this IServiceCollection services)
            where TConsumer : class => services.AddConsumer<TConsumer>();

        private static IServiceCollection AddConsumer<TConsumer>(this IServiceCollection services) where TConsumer : class
        {
            services.TryAddSingleton<TConsumer>();
            foreach (var consumerInterface in typeof(TConsumer).GetInterfaces()
                .Where(i => i.Namespace == typeof(IMetricsConsumer<>).Namespace))
            {
                services.AddSingleton(consumerInterface, provider => provider.GetRequiredService<TConsumer>());
            }
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, TelemetryListener>());
            return services;
        }
    }
}
