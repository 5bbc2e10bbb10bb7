/*
 * Lists six kinds of realtime event, including Error and Ignored.
 */
namespace Lanvodex;

public enum RealtimeEventKind
{
    SessionReady,
    ResponseCreated,
    AudioDelta,
    ResponseDone,
    Error,
    Ignored,
}
