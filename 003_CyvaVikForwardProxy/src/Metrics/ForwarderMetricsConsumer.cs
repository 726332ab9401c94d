using Yarp.Telemetry.Consumption;

namespace CyvaVikForwardProxy.Metrics
{
    public class ForwarderMetricsConsumer : IMetricsConsumer<ForwarderMetrics>
    {
        /// <summary>
        /// Forwarder telemetry reports running totals and levels; this records their change per
        /// interval.
        /// </summary>
        public void OnMetrics(ForwarderMetrics? previous, ForwarderMetrics current)
        {
            // The first snapshot has no predecessor to subtract, so it records nothing.
            if (previous is not null)
            {
                Meters.CurrentRequests!.Add(current.CurrentRequests - previous.CurrentRequests);
                Meters.RequestsStarted!.Add(current.RequestsStarted - previous.RequestsStarted);
                Meters.RequestsFailed!.Add(current.RequestsFailed - previous.RequestsFailed);
            }
        }
    }
}
