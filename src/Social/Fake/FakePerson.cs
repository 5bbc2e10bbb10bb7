namespace Lanvodex.Social.Fake;

// A simulated person for the fake social backend.
internal sealed class FakePerson
{
    public FakePerson(Guid id, string name, string code)
    {
        Id = id;
        Name = name;
        Code = code;
    }

    public Guid Id { get; }
    public string Name { get; set; }
    public string Code { get; set; }
    public FriendAddPolicy Policy { get; set; }
    public bool Online { get; set; }
    public string? Game { get; set; }

    // Dev toggle: stop reporting a game while still online.
    public bool ShowGame { get; set; } = true;
    public DateTimeOffset? LastSeen { get; set; }
    public bool BlocksMe { get; set; }
    /// <summary>
    /// Null when the person is not in a party seen from outside.
    /// </summary>
    public string? RemotePartyCode { get; set; }

    // Away / invisible surfaces: a person who is away since some instant, or
    // invisible while still online.
    public bool Away { get; set; }
    /// <summary>
    /// Only meaningful while Away is true.
    /// </summary>
    public DateTimeOffset? AwaySince { get; set; }
    public bool Invisible { get; set; }
    public string? AvatarUrl { get; set; }
}
