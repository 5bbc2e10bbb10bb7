namespace Lanvodex;

/// The WoW instance the character is in, from the companion addon's character data.
public record WowInstanceInfo(string Name, string Difficulty, bool IsRaid);
