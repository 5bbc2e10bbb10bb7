namespace Lanvodex;

/// <summary>
/// Phases of one voice turn, from Idle through Speaking, or Cancelled.
/// </summary>
public enum VoiceTurnState
{
    Idle,
    Recording,
    Streaming,
    Thinking,
    Searching,
    Speaking,
    Cancelled
}
