namespace Lanvodex.Social.Fake;

/// The presence states the Friends UI must render.
public enum FakePresence { Online, InDota2, InWoW, Offline3h, OfflineYesterday, Away12Min, AwayChosen }
