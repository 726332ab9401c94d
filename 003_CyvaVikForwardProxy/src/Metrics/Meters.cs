/*
 * Holds the proxy's process-wide metric instruments in static properties, grouped under four named
 * meters. Initialize creates the meters and instruments. Until it runs, every instrument property
 * is null. SocketMetricsConsumer dereferences them with the null-forgiving operator, so Initialize
 * must run before any metrics callback arrives. Calling Initialize again creates new meters and
 * replaces every instrument.
 */
using System.Diagnostics.Metrics;

namespace CyvaVikForwardProxy.Metrics
{
    public static class Meters
    {
        private static Meter? _forwarderMeter;
        private static Meter? _httpMeter;
        private static Meter? _socketMeter;
        private static Meter? _latencyMeter;

        /// <summary>
        /// A MeterListener or exporter must subscribe to these meter names to collect the
        /// instruments below.
        /// </summary>
        internal const string ForwarderMeterName = "forwarderMeter";
        internal const string HttpMeterName = "httpMeter";
        internal const string SocketMeterName = "socketMeter";
        internal const string LatencyMeterName = "latencyMeter";

        internal static Counter<long>? CurrentRequests { get; set; }
        internal static Counter<long>? RequestsStarted { get; set; }
        internal static Counter<long>? RequestsFailed { get; set; }

        /// <summary>
        /// UpDownCounter accepts negative deltas, so these counts can fall again as connections
        /// close.
        /// </summary>
        internal static UpDownCounter<long>? CurrentHttp11Connections { get; set; }
        internal static UpDownCounter<long>? CurrentHttp20Connections { get; set; }

        /// <summary>
        /// SocketMetricsConsumer feeds these with the change since its previous snapshot, not with
        /// running totals.
        /// </summary>
        internal static Counter<long>? BytesReceived { get; set; }
        internal static Counter<long>? BytesSent { get; set; }
        internal static Counter<long>? IncomingConnectionsEstablished { get; set; }
        internal static Counter<long>? OutgoingConnectionsEstablished { get; set; }

        internal static Histogram<double>? Latency { get; set; }

        internal static void Initialize()
        {
            _forwarderMeter = new Meter(ForwarderMeterName);
            _httpMeter = new Meter(HttpMeterName);
            _socketMeter = new Meter(SocketMeterName);
            _latencyMeter = new Meter(LatencyMeterName);


            CurrentRequests = _forwarderMeter.CreateCounter<long>(
                "fp_fw_current_requests",
                unit: "none",
                description: "Currently pending forwarder requests");

            RequestsStarted = _forwarderMeter.CreateCounter<long>(
                "fp_fw_started_requests",
                unit: "none",
                description: "Total number of started forwarder requests");

            RequestsFailed = _forwarderMeter.CreateCounter<long>(
                "fp_fw_failed_requests", 
                unit: "none", 
                description: "Total number of failed forwarder requests");


            CurrentHttp11Connections = _httpMeter.CreateUpDownCounter<long>(
                "fp_http_http11_connections",
                unit: "none",
                description: "Number of http 1.1 connections");

            CurrentHttp20Connections = _httpMeter.CreateUpDownCounter<long>(
                "fp_http_http20_connections",
                unit: "none",
                description: "Number of http 2.0 connections");


            // The socket counters are created without a unit or description.
            BytesReceived = _socketMeter.CreateCounter<long>(
                "fp_socket_bytes_received");

            BytesSent = _socketMeter.CreateCounter<long>(
                "fp_socket_bytes_sent");

            IncomingConnectionsEstablished = _socketMeter.CreateCounter<long>(
                "fp_socket_incoming_connections");

            OutgoingConnectionsEstablished = _socketMeter.CreateCounter<long>(
                "fp_socket_outgoing_connections");

            // A histogram records each latency sample, in milliseconds, so a collector can derive
            // distributions and percentiles rather than only a sum.
            Latency = _latencyMeter.CreateHistogram<double>(
                "fp_latency",
                unit: "ms",
                description: "Latency of forwarder: between header receive and outgoing call to backend." );
        }
    }
}
