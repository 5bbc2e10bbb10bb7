/*
 * Bundles an open realtime transport with the model it serves and when it was opened, plus
 * internal mutable voice, speed and last-use fields.
 */
namespace Lanvodex;

public sealed class RealtimeSession
{
    public RealtimeSession(IRealtimeTransport connection, string model, DateTime openedUtc)
    {
        Connection = connection; Model = model; OpenedUtc = openedUtc;
    }

    public IRealtimeTransport Connection { get; }
    public string Model { get; }
    internal DateTime OpenedUtc { get; }
    internal string Voice { get; set; }
    internal double? Speed { get; set; }
    internal DateTime LastUsedUtc { get; set; }
}
