/*
 * Turns YARP's cumulative socket totals into counter increments. When a previous snapshot exists,
 * each callback adds the difference between current and previous values; for example, 1500 then
 * 1800 bytes received adds 300. The first callback has no previous snapshot and records nothing.
 */
using Yarp.Telemetry.Consumption;

namespace CyvaVikForwardProxy.Metrics
{
    public class SocketMetricsConsumer : IMetricsConsumer<SocketsMetrics>
    {
        public void OnMetrics(SocketsMetrics? previous, SocketsMetrics current)
        {
            if (previous is not null)
            {
                Meters.BytesReceived!.Add(current.BytesReceived - previous.BytesReceived);
                Meters.BytesSent!.Add(current.BytesSent - previous.BytesSent);
                Meters.IncomingConnectionsEstablished!.Add(current.IncomingConnectionsEstablished - previous.IncomingConnectionsEstablished);
                Meters.OutgoingConnectionsEstablished!.Add(current.OutgoingConnectionsEstablished - previous.OutgoingConnectionsEstablished);
            }
        }
    }
}
