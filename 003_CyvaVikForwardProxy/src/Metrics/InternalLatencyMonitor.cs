using System.Diagnostics.Metrics;
using System.Net.Http;
using Yarp.Telemetry.Consumption;

namespace CyvaVikForwardProxy.Metrics;

/// <summary>
/// This class is used to measure the time between the start of a request and the end of the headers.
/// It's just complex enough because YARP uses async everything so we need 
/// to use a static async local to hold the start time
/// </summary>
public class InternalLatencyMonitor : IForwarderTelemetryConsumer, IHttpTelemetryConsumer
{
    /// <summary>
    /// AsyncLocal gives each request's async flow its own value, so concurrent requests never read
    /// each other's start time even though the field is static.
    /// </summary>
    private static readonly AsyncLocal<RequestInfo?> _requestInfo = new();

    private record RequestInfo(DateTime StartTimestamp, string Path);

    public void OnRequestStart(DateTime timestamp, string scheme, string host, int port, string pathAndQuery,
        int versionMajor, int versionMinor, HttpVersionPolicy versionPolicy)
    {
        _requestInfo.Value = new RequestInfo(timestamp, pathAndQuery);
    }

    public void OnRequestHeadersStop(DateTime timestamp)
    {
        // Headers that stop with no recorded start in this flow are skipped instead of being
        // measured.
        if (_requestInfo.Value is { } info)
        {
            // A start at 10.000s and headers stopping at 10.250s record 250.
            var latency = (timestamp - info.StartTimestamp).TotalMilliseconds;
            Meters.Latency!.Record(latency);
        }
    }
}
