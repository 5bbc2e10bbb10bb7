/*
 * Holds one simulated party's mutable state and hands out Party snapshots of it.
 */
namespace Lanvodex.Social.Fake;

internal sealed class FakeParty
{
    public FakeParty(Guid id, string code, Guid ownerId, DateTimeOffset createdAt)
    {
        Id = id;
        Code = code;
        OwnerId = ownerId;
        InviterId = ownerId;
        CreatedAt = createdAt;
    }

    public Guid Id { get; }
    public string Code { get; }
    public Guid OwnerId { get; set; }
    public Guid InviterId { get; set; }
    public DateTimeOffset CreatedAt { get; }
    public bool Locked { get; set; }
    public bool WingmanEnabled { get; set; } = true;
    /// <summary>
    /// Computed from the clock when the object is built, not from createdAt.
    /// </summary>
    public DateTimeOffset InviteExpiresAt { get; set; } = DateTimeOffset.UtcNow.AddDays(SocialLimits.PartyInviteExpiryDays);
    public List<PartyMember> Members { get; } = new();
    public List<PartyMessage> History { get; } = new();

    public void ReplaceMember(PartyMember updated)
    {
        // Members are matched by UserId; an unknown user is ignored rather than added.
        var index = Members.FindIndex(m => m.UserId == updated.UserId);
        if (index >= 0)
        {
            Members[index] = updated;
        }
    }

    /// <summary>
    /// ToList copies the list, so later changes to Members do not reach the snapshot; History is
    /// left out.
    /// </summary>
    public Party Snapshot() =>
        new(Id, OwnerId, Members.ToList(), Locked, WingmanEnabled, CreatedAt);
}
