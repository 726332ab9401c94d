using Yarp.Telemetry.Consumption;

namespace CyvaVikForwardProxy.Metrics
{
    public class HttpMetricsConsumer : IMetricsConsumer<HttpMetrics>
    {
        /// <summary>
        /// HTTP telemetry reports the open connections; this records their change per interval.
        /// </summary>
        public void OnMetrics(HttpMetrics? previous, HttpMetrics current)
        {
            // The first snapshot has no predecessor to subtract, so it records nothing.
            if (previous is not null)
            {
                Meters.CurrentHttp11Connections!.Add(current.CurrentHttp11Connections - previous.CurrentHttp11Connections);
                Meters.CurrentHttp20Connections!.Add(current.CurrentHttp20Connections - previous.CurrentHttp20Connections);
            }
        }
    }
}
