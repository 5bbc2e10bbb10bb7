/*
 * Serves friends, presence, parties, party chat and the party call through whichever
 * SocialServices is current in _social. UseSocial swaps the services in. It resets the voice gate
 * and the caches of what was last printed, then subscribes to the new services' events. Each
 * handler first checks that its services are still the current ones, so handlers left on earlier
 * services stay silent. Commands turn typed names into ids with Person or Request, which throw
 * when no one matches. The party call is driven by PartyVoiceGate: GateStep asks the gate for a
 * step under VoiceGateLock, and ActOnVoiceStepAsync then joins, wakes or leaves outside the lock.
 */
using Lanvodex.Social;
using Lanvodex.Social.Fake;

namespace Lanvodex;

/// <summary>
/// Friends, presence, parties, party chat and the party voice call. Every command acts on the
/// current <see cref="SocialServices"/>, whichever backend made them; <see cref="UseSocial"/> joins
/// a backend's services to the commands, prints their events and drives the voice gate.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// Null until a backend calls UseSocial. Until then every command that reads Social fails with
    /// that property's message.
    /// </summary>
    private static SocialServices? _social;
    /// <summary>
    /// Kept so that LocalSocial can check that the local backend is still the one in use.
    /// </summary>
    private static FakePartyBackend? _localSocial;
    /// <summary>
    /// Replaced on each UseSocial. Commands, event handlers and the one-second timer all touch it
    /// from different threads, so each access goes under VoiceGateLock.
    /// </summary>
    private static PartyVoiceGate _voiceGate = new();
    private static readonly object VoiceGateLock = new();
    /// <summary>
    /// Drives gate.Tick once a second and is disposed on each UseSocial.
    /// </summary>
    private static System.Threading.Timer? _voiceTimer;
    /// <summary>
    /// What was last printed, so the handlers print only differences. Inside the handlers they are
    /// read and replaced under the ShownPresence lock.
    /// </summary>
    private static HashSet<Guid> _shownFriends = new(), _shownRequests = new(), _shownSpeakers = new();
    /// <summary>
    /// Last presence printed per user. A Changed event carrying an equal state prints nothing.
    /// </summary>
    private static readonly Dictionary<Guid, PresenceState> ShownPresence = new();
    private static string? _shownParty;

    private static SocialServices Social =>
        _social ?? throw new InvalidOperationException("no social backend yet (social local starts the local one)");

    /// <summary>
    /// Throws both when no local backend was ever started and when another backend's services have
    /// replaced it since.
    /// </summary>
    private static FakePartyBackend LocalSocial =>
        _localSocial is { } local && _social == local.Services
            ? local : throw new InvalidOperationException("the local backend is not in use (social local starts it)");

    static partial void AddSocialCommands()
    {
        OnStop(async () =>
        {
            // The call is left before the services are dropped. UseSocial(null) then disposes the
            // timer and resets the gate.
            if (_social is { } s) await s.Voice.LeaveAsync();
            UseSocial(null);
        });

        Add("social", "social local: friends and parties on the local backend, as the signed-in user (a local user when signed out)", rest =>
        {
            // This handler accepts only "local", in any case. Anything else prints the usage.
            if (!rest.Equals("local", StringComparison.OrdinalIgnoreCase))
            {
                Say("usage: social local");
                return Task.CompletedTask;
            }
            var session = AuthStore.Current;
            // Uses the signed-in user's id when it parses as a Guid. Otherwise a new random id is
            // made, so each signed-out social local gets a fresh identity.
            var myId = Guid.TryParse(session?.UserId, out var id) ? id : Guid.NewGuid();
            // The display name is the part of the e-mail before its first @, or "Local player"
            // when there is no e-mail.
            var myName = session?.Email is { Length: > 0 } email ? email.Split('@')[0] : "Local player";
            // Each social local builds a new backend. Handlers on the previous services then fail
            // their Current() check.
            _localSocial = new FakePartyBackend(myId, myName);
            UseSocial(_localSocial.Services);
            Say($"social: the local backend, as {Social.Friends.Me.DisplayName}; your friend code is {Social.Friends.MyCode}");
            SayFriends();
            SayRequests();
            return Task.CompletedTask;
        });

        // Friends.
        Add("friends", "friends: your friends and their presence", _ => { SayFriends(); return Task.CompletedTask; });
        Add("code", "code [new]: your friend code; new makes another", async rest =>
        {
            // Any argument other than exactly "new" only shows the current code.
            if (rest != "new") { Say($"your friend code: {Social.Friends.MyCode}"); return; }
            var r = await Social.Friends.RegenerateCodeAsync();
            Say(r.Ok ? $"your new friend code: {r.Value}" : $"code new: {r.Error}");
        });
        Add("add", "add <code>: sends a friend request to the owner of a friend code", async rest =>
            Done("add", await Social.Friends.SendRequestAsync(rest), $"friend request sent to {rest}"));
        Add("requests", "requests: friend requests to you and from you", _ => { SayRequests(); return Task.CompletedTask; });
        // Request throws when no incoming request has that display name, so nothing is sent.
        Add("accept", "accept <name>: accepts that person's friend request", async rest =>
            Done("accept", await Social.Friends.AcceptAsync(Request(Social.Friends.IncomingRequests, rest)), $"accepted {rest}"));
        Add("decline", "decline <name>: declines that person's friend request", async rest =>
            Done("decline", await Social.Friends.DeclineAsync(Request(Social.Friends.IncomingRequests, rest)), $"declined {rest}"));
        // Cancel searches outgoing requests; accept and decline search incoming ones.
        Add("cancel", "cancel <name>: takes back your friend request to that person", async rest =>
            Done("cancel", await Social.Friends.CancelRequestAsync(Request(Social.Friends.OutgoingRequests, rest)), $"cancelled the request to {rest}"));
        // Remove, mute and unmute resolve the name among friends only.
        Add("remove", "remove <name>: removes a friend", async rest =>
            Done("remove", await Social.Friends.RemoveAsync(Person(rest, Friends())), $"removed {rest}"));
        Add("mute", "mute <name>: mutes a friend's activity", async rest =>
            Done("mute", await Social.Friends.SetMutedAsync(Person(rest, Friends()), true), $"muted {rest}"));
        Add("unmute", "unmute <name>: unmutes a friend", async rest =>
            Done("unmute", await Social.Friends.SetMutedAsync(Person(rest, Friends()), false), $"unmuted {rest}"));
        // Block resolves the name among friends, party members and request people. The first name
        // match wins.
        Add("block", "block <name>: blocks a friend, party member or requester", async rest =>
            Done("block", await Social.Friends.BlockAsync(Person(rest, Anyone())), $"blocked {rest}"));
        Add("unblock", "unblock <name>: unblocks someone", async rest =>
            Done("unblock", await Social.Friends.UnblockAsync(Person(rest, Social.Friends.Blocked.Select(b => (b.UserId, b.DisplayName)))), $"unblocked {rest}"));
        Add("report", "report <name> <harassment|hatespeech|cheating|spam|inappropriatename|other> [note]: reports someone", async rest =>
        {
            var words = Words(rest);
            // The reason is parsed ignoring case. The note is the words after the reason joined by
            // spaces, and is empty when there are none.
            if (words.Length < 2 || !Enum.TryParse<ReportReason>(words[1], true, out var reason)) { Say("usage: report <name> <reason> [note]"); return; }
            var userId = Person(words[0], Anyone());
            var party = Social.Party.Current;
            var note = string.Join(' ', words.Skip(2));
            // A party id goes with the report only when the reported person is a member of my
            // current party.
            Done("report", await Social.Friends.ReportAsync(userId, reason, note, party?.Find(userId) != null ? party.Id : null), $"reported {words[0]}");
        });
        Add("name", "name <new name>: changes your display name", async rest =>
            Done("name", await Social.Friends.SetDisplayNameAsync(rest), $"your name is now {rest}"));
        Add("privacy", "privacy <anyone|steam|nobody> <show game yes|no> <find via steam yes|no>: who may add you and what they see", async rest =>
        {
            var words = Words(rest);
            // Only these three lowercase words map to a policy. Any other first word leaves it
            // null and prints the usage.
            FriendAddPolicy? chosen = words.FirstOrDefault() switch
            {
                "anyone" => FriendAddPolicy.AnyoneWithCode,
                "steam" => FriendAddPolicy.SteamFriendsOnly,
                "nobody" => FriendAddPolicy.Nobody,
                _ => null,
            };
            if (words.Length != 3 || chosen is not { } policy) { Say("usage: privacy <anyone|steam|nobody> <yes|no> <yes|no>"); return; }
            // Only exactly "yes" turns a flag on. For example, "privacy steam yes no" gives
            // SteamFriendsOnly, show game on and find via Steam off.
            Done("privacy", await Social.Friends.SetPrivacyAsync(policy, words[1] == "yes", words[2] == "yes"),
                $"privacy: {policy}, show game {words[1]}, find via Steam {words[2]}");
        });
        Add("avatar", "avatar <WebP file>|off: sets or removes your avatar", async rest =>
        {
            // Removing is tried before the upload check, so off works even where uploads are not
            // allowed.
            if (rest == "off") { Done("avatar", await Social.Friends.RemoveAvatarAsync(), "avatar removed"); return; }
            if (!Social.Friends.AvatarUploadsAllowed) { Say("avatar: uploads are not available on this backend"); return; }
            // Surrounding quotes are trimmed from the path, and the file is read before anything
            // is sent.
            Done("avatar", await Social.Friends.SetAvatarAsync(await File.ReadAllBytesAsync(rest.Trim('"'))), "avatar set");
        });
        Add("invite-email", "invite-email <address>: invites someone to Lanvodex by e-mail", async rest =>
        {
            var r = await Social.Friends.InviteByEmailAsync(rest);
            var state = Social.Friends.InviteState;
            // On a rate limit the message shows the limit and whether its window is an hour or a
            // week. Other errors print as they are.
            Say(r.Ok ? $"invited {rest} ({state.UsedThisWeek} of {state.PerWeek} this week)"
                : r.Error == SocialError.RateLimited ? $"invite-email: RateLimited ({r.Limit} per {(r.HourlyWindow ? "hour" : "week")})"
                : $"invite-email: {r.Error}");
        });

        // Presence.
        Add("presence", "presence <game>|online|away: what friends see you doing", async rest =>
        {
            var game = Social.Presence.Mine.Game;
            // Going away keeps the current game and stamps the away time as now.
            if (rest == "away") await Social.Presence.SetMineAsync(game, SocialStatus.Away, DateTimeOffset.UtcNow);
            else await Social.Presence.SetMineAsync(rest == "online" ? null : rest);
            Say($"you: {PresenceText(Social.Presence.Mine)}");
        });
        Add("offline", "offline on|off: appear offline, or back", async rest =>
        {
            // Any argument other than "on" turns appearing offline off.
            await Social.Presence.SetOfflineAsync(rest == "on");
            // Back on the live backend, friends see me online now rather than at the next heartbeat.
            if (rest != "on" && _liveSocial != null) await BeatAsync(Social.Presence);
            Say(Social.Presence.IsOffline ? "you appear offline" : $"you: {PresenceText(Social.Presence.Mine)}");
        });

        // Party.
        Add("party", "party [create|join <code or link>|leave|invite <friend>|link|invites|decline <inviter>|kick|mute|unmute <member>|lock|unlock|wingman on|off]: your party", async rest =>
        {
            var words = Words(rest);
            // The argument is everything after the first space, trimmed, so names with spaces
            // survive: "party invite Red Fox" gives "Red Fox". It is empty for a bare subcommand.
            var arg = words.Length > 1 ? rest[(rest.IndexOf(' ') + 1)..].Trim() : "";
            var party = Social.Party;
            switch (words.FirstOrDefault())
            {
                // No subcommand prints the current party, or "party: none".
                case null: Say(PartyText(party.Current)); break;
                case "create":
                    var created = await party.CreateAsync();
                    Say(created.Ok ? "party: created" : $"party create: {created.Error}");
                    break;
                case "join":
                    var joined = await party.JoinAsync(arg);
                    Say(joined.Ok ? $"party: joined, {joined.Value!.Members.Count} members" : $"party join: {joined.Error}");
                    break;
                case "leave": Done("party leave", await party.LeaveAsync(), "party: left"); break;
                case "invite": Done("party invite", await party.InviteAsync(Person(arg, Friends())), $"party: invited {arg}"); break;
                case "link":
                    var link = await party.InviteLinkAsync();
                    Say(link.Ok ? $"party link: {link.Value!.Url} (expires {link.Value.ExpiresAt.ToLocalTime():g})" : $"party link: {link.Error}");
                    break;
                case "invites":
                    Say(party.PendingInvites.Count == 0 ? "no party invites"
                        : string.Join("\n", party.PendingInvites.Select(InviteText)));
                    break;
                case "decline":
                    // Matches the inviter's name ignoring case, or the invite code exactly. Throws
                    // when no pending invite fits.
                    var invite = party.PendingInvites.FirstOrDefault(i => i.FromDisplayName.Equals(arg, StringComparison.OrdinalIgnoreCase) || i.Code == arg)
                                 ?? throw new InvalidOperationException($"no party invite from {arg}");
                    Done("party decline", await party.DeclineInviteAsync(invite.Id), $"party: declined {invite.FromDisplayName}'s invite");
                    break;
                // Kick, mute and unmute resolve names among current members. Members throws when
                // you are in no party.
                case "kick": Done("party kick", await party.KickAsync(Person(arg, Members())), $"party: kicked {arg}"); break;
                case "mute" or "unmute":
                    // The past tense is the word plus "d": mute gives muted, and unmute gives
                    // unmuted.
                    Done($"party {words[0]}", await party.SetMutedByLeaderAsync(Person(arg, Members()), words[0] == "mute"), $"party: {words[0]}d {arg}");
                    break;
                // The past tense is the word plus "ed": lock gives locked, and unlock gives
                // unlocked.
                case "lock" or "unlock": Done($"party {words[0]}", await party.LockAsync(words[0] == "lock"), $"party: {words[0]}ed"); break;
                // Any argument other than "on" turns Wingman off, and the message echoes the
                // argument as typed.
                case "wingman": Done("party wingman", await party.SetWingmanEnabledAsync(arg == "on"), $"party: Wingman {arg}"); break;
                default: Say($"unknown party command: {words[0]}"); break;
            }
        });
        Add("redeem", "redeem <link>: follows a party invite link (joins, or asks the inviter to be friends)", async rest =>
        {
            // The link is stored as the pending code and consumed at once.
            Social.Invites.SetPendingCode(rest);
            var r = await Social.Invites.ConsumePendingAsync();
            Say(r.Ok ? $"redeem: {r.Value}" : $"redeem: {r.Error}");
        });

        // Party chat.
        // Writing to the party engages with it, so the call is not paused as idle meanwhile.
        Add("say", "say <text>: writes to the party chat", async rest =>
        {
            lock (VoiceGateLock) _voiceGate.Activity(DateTime.UtcNow);
            Done("say", await Social.Chat.SendAsync(rest), null);
        });
        Add("share", "share <reply text>: shares a Wingman reply with the party", async rest =>
        {
            lock (VoiceGateLock) _voiceGate.Activity(DateTime.UtcNow);
            Done("share", await Social.Chat.ShareReplyAsync(Social.Presence.Mine.Game ?? "", rest), null);
        });
        Add("image", "image <file>: sends a picture to the party chat (Windows)", async rest =>
        {
            if (NeedsWindows("image")) return;
            // The file's bytes are encoded as a still of the Screenshot type before sending.
            var upload = PartyMediaEncoder.EncodeStill(await File.ReadAllBytesAsync(rest.Trim('"')), PartyCaptureType.Screenshot);
            Done("image", await Social.Chat.SendImageAsync("", upload), null);
        });
        Add("messages", "messages: the party chat so far", _ =>
        {
            // The unread count is always the last line, even with no messages.
            Say(string.Join("\n", Social.Chat.Messages.Select(MessageText).Append($"{Social.Chat.Unread} unread")));
            return Task.CompletedTask;
        });
        Add("read", "read: marks the party chat read", _ => { Social.Chat.MarkRead(); Say("party chat read"); return Task.CompletedTask; });

        // Party voice.
        Add("wake-party", "wake-party: brings a paused party call back and asks the party to join", _ =>
        {
            // False from GateStep means either that the gate had nothing to do or that the
            // services changed. The message then shows the gate's mode.
            if (!Social.VoiceAvailable) Say("voice is unavailable on this backend");
            else if (!GateStep(Social, (gate, now) => gate.Wake(now, local: true))) Say($"voice: nothing to wake (the call is {_voiceGate.Mode})");
            return Task.CompletedTask;
        });
        Add("mic", "mic mute|unmute: your microphone in the party call", rest =>
        {
            if (!Social.VoiceAvailable) { Say("voice is unavailable on this backend"); return Task.CompletedTask; }
            // Any argument other than "mute" turns the mic on.
            Social.Voice.MicMuted = rest == "mute";
            Say(Social.Voice.MicMuted ? "mic muted" : "mic on");
            return Task.CompletedTask;
        });
        Add("local", "local <scenario> [args]: plays what others do on the local backend (local help lists the scenarios)", rest =>
        {
            var words = Words(rest);
            // A missing or unknown scenario lists the names, which match ignoring case.
            // LocalSocial is checked only after a scenario is found, and it throws when the local
            // backend is not in use.
            if (words.Length == 0 || !LocalScenarios.TryGetValue(words[0], out var scenario))
                Say("local scenarios: " + string.Join(", ", LocalScenarios.Keys));
            else scenario(LocalSocial, words.Skip(1).ToArray());
            return Task.CompletedTask;
        });
    }

    /// <summary>FakePartyBackend's public scenario calls, by name, with their arguments.</summary>
    private static readonly Dictionary<string, Action<FakePartyBackend, string[]>> LocalScenarios = new(StringComparer.OrdinalIgnoreCase)
    {
        ["people"] = (b, _) => Say(string.Join("\n", b.AllPeople().Select(p => $"{p.Name}: code {b.CodeOf(p.UserId)}"))),
        ["stranger-code"] = (_, _) => Say($"a stranger's code: {FakePartyBackend.NewStrangerCode()}"),
        ["new-friend"] = (b, a) => b.AddFakeFriend(a.Length > 0 ? Enum.Parse<FakePresence>(a[0], true) : FakePresence.Online),
        ["request"] = (b, a) => b.AddIncomingRequest(a.Length > 0 ? Enum.Parse<FriendRequestSource>(a[0], true) : FriendRequestSource.Code),
        ["presence"] = (b, a) => b.SetPresence(LocalPerson(b, a), Enum.Parse<FakePresence>(a[1], true)),
        ["online"] = (b, a) => b.SetPresence(LocalPerson(b, a), FakePresence.Online),
        ["away"] = (b, a) => b.SetPresence(LocalPerson(b, a), FakePresence.AwayChosen),
        ["offline"] = (b, a) => b.SetPresence(LocalPerson(b, a), FakePresence.Offline3h),
        ["invisible"] = (b, a) => b.SetInvisible(LocalPerson(b, a), a.ElementAtOrDefault(1) != "off"),
        ["avatar"] = (b, a) => b.SetAvatar(LocalPerson(b, a), a.ElementAtOrDefault(1) is { } file and not "off" ? File.ReadAllBytes(file) : null),
        ["member"] = (b, _) => { if (b.AddMemberToMyParty() is { Ok: false } r) Say($"local member: {r.Error}"); },
        ["kick-me"] = (b, _) => b.KickMe(),
        ["dissolve"] = (b, _) => b.DissolveParty(),
        ["leader-leaves"] = (b, a) => b.LeaderLeaves(transferToMe: a.ElementAtOrDefault(0) == "me"),
        ["lock"] = (b, _) => b.ToggleLock(),
        ["wingman"] = (b, _) => b.ToggleWingmanInParty(),
        ["leader-mutes-me"] = (b, a) => b.LeaderMutesMe(a.ElementAtOrDefault(0) != "off"),
        ["speaks"] = (b, a) => b.MemberSpeaks(a.Length > 0 ? LocalPerson(b, a) : null),
        ["mic"] = (b, a) => b.ToggleMemberMicMute(a.Length > 0 ? LocalPerson(b, a) : null),
        ["wingman-speaks"] = (b, _) => b.WingmanSpeaksInParty(),
        ["network"] = (b, a) => b.SetNetworkDown(a.ElementAtOrDefault(0) == "down"),
        ["voice-state"] = (b, _) => Say($"local voice state: {b.CycleVoiceState()}"),
        ["idle-minutes"] = (b, a) => b.VoiceIdleMinutes = int.Parse(a[0]),
        ["upload-fails"] = (b, a) => b.ImageUploadFails = a.ElementAtOrDefault(0) != "off",
        ["text"] = (b, a) => b.IncomingText(a.Length > 0 ? string.Join(' ', a) : null),
        ["wingman-reply"] = (b, _) => b.IncomingWingmanReply(),
        ["shared-reply"] = (b, _) => b.IncomingSharedReply(),
        ["image"] = (b, a) =>
        {
            // Incoming pictures need Windows, like the image command.
            if (NeedsWindows("local image")) return;
            // "group" plays a group of pictures, "clip" an animated one, and anything else a
            // still.
            if (a.ElementAtOrDefault(0) == "group") b.IncomingImageGroup();
            else b.IncomingImage(animated: a.ElementAtOrDefault(0) == "clip");
        },
        ["invite"] = (b, a) => b.IncomingInvite(full: a.ElementAtOrDefault(0) == "full"),
        ["fill-invite"] = (b, _) => b.FillLatestInviterParty(),
        ["end-invite"] = (b, _) => b.EndLatestInviterParty(),
        ["expire-invite"] = (b, _) => b.ExpireLatestInvite(),
        ["declines"] = (b, _) => b.FriendDeclinesMyInvite(),
        ["clear"] = (b, _) => b.ClearWaiting(),
        ["reset"] = (b, a) => b.ResetWorld(seedMockupWorld: a.ElementAtOrDefault(0) != "empty"),
    };

    /// <summary>
    /// Resolves the first argument among all people of the local backend. A missing argument is
    /// passed as an empty name, and Person throws when no name matches.
    /// </summary>
    private static Guid LocalPerson(FakePartyBackend b, string[] args) =>
        Person(args.ElementAtOrDefault(0) ?? "", b.AllPeople().Select(p => (p.UserId, p.Name)));

    /// <summary>
    /// Joins a backend's services to the commands: prints each event as it arrives and drives the
    /// party voice call through <see cref="PartyVoiceGate"/>. Null lets the current services go.
    /// </summary>
    private static void UseSocial(SocialServices? services)
    {
        // The old timer and gate go before the switch. A tick already running for the old services
        // returns at GateStep's check.
        _voiceTimer?.Dispose();
        lock (VoiceGateLock) _voiceGate = new PartyVoiceGate();
        // Handlers subscribed to earlier services stay attached. Their Current() check keeps them
        // quiet.
        _social = services;
        if (services == null) return;
        var s = services;
        // Compares the captured services with the field at each event, not at subscription.
        bool Current() => _social == s;
        DateTime Now() => DateTime.UtcNow;

        // The shown sets start from the present state, so connecting prints no existing friend or
        // request as new.
        _shownFriends = s.Friends.Friends.Select(f => f.UserId).ToHashSet();
        _shownRequests = s.Friends.IncomingRequests.Select(r => r.Id).ToHashSet();
        _shownSpeakers = new();
        _shownParty = PartyText(s.Party.Current);
        // Clearing the cache means the first presence event for each user prints.
        lock (ShownPresence) ShownPresence.Clear();

        s.Friends.Changed += () =>
        {
            if (!Current()) return;
            var friends = s.Friends.Friends;
            var requests = s.Friends.IncomingRequests;
            lock (ShownPresence)
            {
                // Prints only friends and requests missing from the previous sets, then replaces
                // the sets. Removals print nothing.
                foreach (var f in friends.Where(f => !_shownFriends.Contains(f.UserId))) Say($"friends: {f.DisplayName} is now your friend");
                foreach (var r in requests.Where(r => !_shownRequests.Contains(r.Id))) Say($"friends: {r.OtherDisplayName} asks to be friends");
                _shownFriends = friends.Select(f => f.UserId).ToHashSet();
                _shownRequests = requests.Select(r => r.Id).ToHashSet();
            }
        };
        s.Presence.Changed += userId =>
        {
            if (!Current()) return;
            var state = s.Presence.Get(userId);
            lock (ShownPresence)
            {
                // An event whose state equals the last printed one, by PresenceState equality,
                // prints nothing.
                if (ShownPresence.TryGetValue(userId, out var shown) && shown == state) return;
                ShownPresence[userId] = state;
            }
            Say($"presence: {NameOf(userId)} is {PresenceText(state)}");
        };
        s.Party.Changed += () =>
        {
            if (!Current()) return;
            var party = s.Party.Current;
            var text = PartyText(party);
            lock (ShownPresence)
            {
                // An unchanged party text prints nothing, but the gate below is still told about
                // the party.
                if (text == _shownParty) text = null;
                else _shownParty = text;
            }
            if (text != null) Say(text);
            var me = s.Friends.Me.UserId;
            // The gate gets the party id and the members other than me. A party of three including
            // me gives 2, and no party gives a null id and 0.
            GateStep(s, (gate, now) => gate.SetParty(party?.Id, party?.Members.Count(m => m.UserId != me) ?? 0, now));
        };
        s.Party.InviteReceived += invite => { if (Current()) Say("party invite: " + InviteText(invite)); };
        s.Party.InviteDeclined += userId => { if (Current()) Say($"party: {NameOf(userId)} declined your invite"); };
        s.Party.Dissolved += reason =>
        {
            // Any reason other than leaving or being kicked is reported as the party being
            // dissolved.
            if (Current()) Say(reason switch
            {
                PartyEndReason.YouLeft => "party ended: you left",
                PartyEndReason.YouWereKicked => "party ended: you were kicked",
                _ => "party ended: the party was dissolved",
            });
        };
        s.Party.VoiceWake += from =>
        {
            if (!Current()) return;
            Say($"voice: {NameOf(from)} asks the party to join the call");
            // A wake from another member is passed with local false; wake-party passes local true.
            GateStep(s, (gate, now) => gate.Wake(now, local: false));
        };
        s.Chat.Received += message => { if (Current()) Say(MessageText(message)); };

        s.Voice.StateChanged += state =>
        {
            if (!Current()) return;
            Say($"voice: {state}");
            lock (VoiceGateLock)
            {
                // Connected always tells the gate. Disconnected or Failed calls Removed only while
                // the gate reports IsConnected.
                if (state == VoiceState.Connected) _voiceGate.Connected(Now());
                else if (state is VoiceState.Disconnected or VoiceState.Failed && _voiceGate.IsConnected) _voiceGate.Removed();
            }
        };
        s.Voice.RoomPeersChanged += peers =>
        {
            if (!Current()) return;
            // A negative count is not printed but still reaches the gate.
            if (peers >= 0) Say($"voice: {peers} other(s) in the call");
            GateStep(s, (gate, now) => gate.RoomPeers(peers, now));
        };
        s.Voice.Speaking += levels =>
        {
            if (!Current()) return;
            // Speakers are the users with a level above zero. A set equal to the last printed one
            // prints nothing, and an empty set after speakers prints "nobody speaking".
            var speakers = levels.Where(l => l.Value > 0).Select(l => l.Key).ToHashSet();
            lock (ShownPresence)
            {
                if (speakers.SetEquals(_shownSpeakers)) return;
                _shownSpeakers = speakers;
            }
            Say(speakers.Count == 0 ? "voice: nobody speaking" : "voice: speaking: " + string.Join(", ", speakers.Select(NameOf)));
        };
        s.Voice.MicMuteChanged += userId =>
        {
            if (Current()) Say($"voice: {NameOf(userId)} {(s.Voice.IsMicMuted(userId) ? "muted" : "unmuted")} their mic");
        };
        s.Voice.Error += error => { if (Current()) Say($"voice error: {error.Kind}"); };
        s.Voice.WingmanSpeaking += asker =>
        {
            if (Current()) Say(asker is { } id ? $"voice: Wingman speaks for {NameOf(id)}" : "voice: Wingman stopped");
        };
        // Your own speech counts as activity for the gate's idle timing.
        s.Voice.LocalSpeech += () => { if (Current()) lock (VoiceGateLock) _voiceGate.Activity(Now()); };

        // The first tick comes one second after UseSocial, then one every second.
        _voiceTimer = new System.Threading.Timer(_ => GateStep(s, (gate, now) => gate.Tick(now)), null, 1000, 1000);
    }

    /// <summary>Asks the voice gate what to do now and does it; false when there is nothing to do.</summary>
    private static bool GateStep(SocialServices s, Func<PartyVoiceGate, DateTime, VoiceGateStep> ask)
    {
        VoiceGateStep step;
        lock (VoiceGateLock)
        {
            // Stale services get no step and never reach the gate.
            if (_social != s) return false;
            step = ask(_voiceGate, DateTime.UtcNow);
            // The call is left here, under the lock, so that its Disconnected state is not taken
            // for a removal.
            if (step.LeaveReason != null) _voiceGate.Disconnected();
        }
        // A None step means there is nothing to act on.
        if (step == VoiceGateStep.None) return false;
        // Acting happens outside the lock and is not awaited. ActOnVoiceStepAsync catches its own
        // failures.
        _ = ActOnVoiceStepAsync(s, step);
        return true;
    }

    private static async Task ActOnVoiceStepAsync(SocialServices s, VoiceGateStep step)
    {
        try
        {
            // Within one step the order is join, then wake, then leave.
            if (step.JoinCall)
            {
                var grant = await s.Party.GetVoiceGrantAsync();
                if (!grant.Ok)
                {
                    // Only PartyTooSmall is told to the gate; every grant error is printed.
                    if (grant.Error == SocialError.PartyTooSmall) lock (VoiceGateLock) _voiceGate.TooSmall(DateTime.UtcNow);
                    Say($"voice: {grant.Error}");
                    return;
                }
                // The grant's idle minutes become the gate's idle limit before the call is joined.
                lock (VoiceGateLock) _voiceGate.IdleAfter = TimeSpan.FromMinutes(grant.Value!.IdleMinutes);
                var joined = await s.Voice.JoinAsync(grant.Value);
                if (!joined.Ok) Say($"voice: {joined.Error}");
            }
            if (step.SendWake)
            {
                var woken = await s.Party.SendVoiceWakeAsync();
                Say(woken.Ok ? "voice: asked the party to join the call" : $"voice wake: {woken.Error}");
            }
            if (step.LeaveReason is { } reason)
            {
                await s.Voice.LeaveAsync();
                await s.Party.ReportVoiceLeftAsync(reason);
                Say($"voice: left the call ({reason})");
            }
        }
        catch (Exception ex)
        {
            // Failures are printed instead of rethrown, since no caller awaits this task.
            Say($"voice failed: {ex.Message}");
        }
    }

    /// <summary>Prints a call's result: the done text (if any) or the client's error.</summary>
    private static void Done(string command, SocialResult result, string? done)
    {
        // With a null done text, success prints nothing; say, share and image use that.
        if (!result.Ok) Say($"{command}: {result.Error}");
        else if (done != null) Say(done);
    }

    private static void SayFriends()
    {
        var friends = Social.Friends.Friends;
        // Each friend is listed with their presence, plus "(muted)" when you muted them.
        Say(friends.Count == 0 ? "no friends yet" : string.Join("\n", friends.Select(f =>
            $"{f.DisplayName}: {PresenceText(Social.Presence.Get(f.UserId))}{(f.MutedByMe ? " (muted)" : "")}")));
    }

    private static void SayRequests()
    {
        // Incoming requests come first, with their source, then outgoing ones.
        var lines = Social.Friends.IncomingRequests.Select(r => $"request from {r.OtherDisplayName} (via {r.Source})")
            .Concat(Social.Friends.OutgoingRequests.Select(r => $"request to {r.OtherDisplayName}")).ToList();
        Say(lines.Count == 0 ? "no friend requests" : string.Join("\n", lines));
    }

    /// <summary>
    /// Takes the first request whose display name matches ignoring case, and throws when none does.
    /// </summary>
    private static Guid Request(IReadOnlyList<FriendRequest> requests, string name) =>
        requests.FirstOrDefault(r => r.OtherDisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id
        ?? throw new InvalidOperationException($"no friend request with {name}");

    private static IEnumerable<(Guid, string)> Friends() => Social.Friends.Friends.Select(f => (f.UserId, f.DisplayName));

    private static IEnumerable<(Guid, string)> Members() =>
        Social.Party.Current?.Members.Select(m => (m.UserId, m.DisplayName)) ?? throw new InvalidOperationException("you are in no party");

    /// <summary>Friends, party members and the people of friend requests.</summary>
    private static IEnumerable<(Guid, string)> Anyone() =>
        Friends().Concat(Social.Party.Current?.Members.Select(m => (m.UserId, m.DisplayName)) ?? [])
            .Concat(Social.Friends.IncomingRequests.Concat(Social.Friends.OutgoingRequests).Select(r => (r.OtherUserId, r.OtherDisplayName)));

    /// <summary>
    /// When no name matches, FirstOrDefault yields the default tuple, whose Id is Guid.Empty, and
    /// the check turns that into the exception. A match whose id is Guid.Empty is refused the same
    /// way.
    /// </summary>
    private static Guid Person(string name, IEnumerable<(Guid Id, string Name)> people) =>
        people.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Id: var id } && id != Guid.Empty
            ? id : throw new InvalidOperationException($"no one called {name}");

    private static string NameOf(Guid userId)
    {
        var s = Social;
        // Lookup order is me, then party members, friends and request people, and finally
        // "someone".
        if (userId == s.Friends.Me.UserId) return s.Friends.Me.DisplayName + " (you)";
        return s.Party.Current?.Find(userId)?.DisplayName
               ?? s.Friends.Friends.FirstOrDefault(f => f.UserId == userId)?.DisplayName
               ?? s.Friends.IncomingRequests.Concat(s.Friends.OutgoingRequests).FirstOrDefault(r => r.OtherUserId == userId)?.OtherDisplayName
               ?? "someone";
    }

    /// <summary>
    /// For example, online, not away, in Dota 2 and in a party of 3 gives "online, in Dota 2, in a
    /// party of 3". Offline shows the last-seen time when one is known.
    /// </summary>
    private static string PresenceText(PresenceState p) =>
        !p.Online ? (p.LastSeen is { } seen ? $"offline (last seen {seen.ToLocalTime():g})" : "offline")
        : (p.Away ? "away" : "online") + (p.Game != null ? $", in {p.Game}" : "") + (p.InParty ? $", in a party of {p.PartySize}" : "");

    /// <summary>
    /// For example, a locked party led by Ana, with Wingman off, gives "party: Ana (leader), Bo;
    /// locked; Wingman off".
    /// </summary>
    private static string PartyText(Party? party) =>
        party == null ? "party: none"
        : "party: " + string.Join(", ", party.Members.Select(m => m.DisplayName + (m.IsOwner ? " (leader)" : "")
              + (m.Game != null ? $" in {m.Game}" : "") + (m.MutedByLeader ? " (muted by the leader)" : "")))
          + (party.Locked ? "; locked" : "") + (party.WingmanEnabled ? "" : "; Wingman off");

    private static string InviteText(PartyInvite i) =>
        $"{i.FromDisplayName} invites you to a party of {i.MemberCount}{(string.IsNullOrEmpty(i.Game) ? "" : $" in {i.Game}")} (party join {i.Code}, expires {i.ExpiresAt.ToLocalTime():g})";

    /// <summary>
    /// System events not named here all read "turned Wingman off".
    /// </summary>
    private static string MessageText(PartyMessage m) => "[party] " + m.Kind switch
    {
        PartyMessageKind.System => $"{m.SubjectName} " + m.SystemEvent switch
        {
            PartySystemEvent.PartyCreated => "created the party",
            PartySystemEvent.MemberJoined => "joined",
            PartySystemEvent.MemberLeft => "left",
            PartySystemEvent.MemberKicked => "was kicked",
            PartySystemEvent.OwnerChanged => "leads the party now",
            PartySystemEvent.Locked => "locked the party",
            PartySystemEvent.Unlocked => "unlocked the party",
            PartySystemEvent.WingmanEnabled => "turned Wingman on",
            _ => "turned Wingman off",
        },
        PartyMessageKind.Wingman => $"Wingman, for {m.AnsweredForName}: {m.Text}",
        PartyMessageKind.SharedReply => $"{m.AuthorName} shares from {m.SharedSourceGame}: {m.SharedTitle}: {m.Text}",
        PartyMessageKind.Image => $"{m.AuthorName} sends a picture ({m.Attachment?.Mime}, {m.Attachment?.Width}x{m.Attachment?.Height}) {m.Text}",
        _ => $"{m.AuthorName}: {m.Text}",
    };

    /// <summary><c>ptt on|off</c>: push-to-talk (on) or open mic (off) in the party call.</summary>
    private static void PartyPushToTalk(string rest)
    {
        // ptt on and ptt off come here on any platform. The voice check runs first.
        if (!Social.VoiceAvailable) { Say("voice is unavailable on this backend"); return; }
        // "on" selects push-to-talk and anything else, which from ptt means "off", selects open
        // mic.
        Social.Voice.Mode = rest == "on" ? VoiceMode.PushToTalk : VoiceMode.OpenMic;
        Say($"party voice: {Social.Voice.Mode}");
    }
}
