using System.Threading.Channels;

namespace Belrorex.Loft.Ingestion;

/// <summary>Configuration options for the message ingestion stage.</summary>
public class IngestionOptions
{
    /// <summary>Maximum number of messages to buffer in the ingestion bus. Defaults to 10,000.</summary>
    public int BusCapacity { get; set; } = 10000;

    /// <summary>How the bounded channel responds when full. Defaults to <see cref="BoundedChannelFullMode.Wait"/>.</summary>
    public BoundedChannelFullMode BackpressureMode { get; set; } = BoundedChannelFullMode.Wait;
}
