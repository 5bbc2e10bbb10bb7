namespace Lanvodex.Social.Fake;

/// <summary>
/// The mockup-world jiggers: deterministic scenario steps that exercise the
/// pieces the static seed can't reach — incoming invite, party filling
/// or ending, a friend leaving, a transcript line, a Wingman reply.
/// </summary>
public sealed partial class FakePartyBackend
{
    /// <summary>
    /// Put a new person with <paramref name="presence"/> on my friends list
    /// (the friend is returned). Raises the friends-changed and a presence event.
    /// </summary>
    public Friend AddFakeFriend(FakePresence presence)
    {
        // NewPerson picks the next free pool name.
        var p = NewPerson(presence: presence);
        AddFriend(p);
        RaiseFriendsChanged();
        RaisePresenceChanged(p.Id);
        // The stored entry is returned, read under the lock.
        lock (Gate) return FriendsById[p.Id];
    }

    /// <summary>
    /// Record an incoming friend request from a new stranger, with the given
    /// <paramref name="source"/>. Raises the friends-changed event.
    /// </summary>
    public FriendRequest AddIncomingRequest(FriendRequestSource source = FriendRequestSource.Code)
    {
        var p = NewPerson(presence: FakePresence.Online);
        FriendRequest r;
        lock (Gate)
        {
            r = NewRequest(p, FriendRequestDirection.Incoming, source);
            Incoming.Add(r);
        }
        RaiseFriendsChanged();
        return r;
    }

    /// <summary>
    /// The friend code <see cref="NewPerson"/> minted for a known person
    /// (<c>null</c> for an unknown id).
    /// </summary>
    public string? CodeOf(Guid userId) { lock (Gate) return People.TryGetValue(userId, out var p) ? p.Code : null; }

    /// <summary>A freshly minted, syntactically valid friend code.</summary>
    public static string NewStrangerCode() => FriendCode.NewFriendCode();

    /// <summary>
    /// Flip a person between visible and invisible; going invisible also marks
    /// them online. While they are in my party, their member entry is refreshed.
    /// Raises a presence event and — for party members — the party-changed event.
    /// </summary>
    public void SetInvisible(Guid userId, bool invisible)
    {
        bool inParty;
        lock (Gate)
        {
            if (!People.TryGetValue(userId, out var p)) return;
            p.Invisible = invisible;
            // Invisible implies online, since hiding only matters for someone who is connected.
            if (invisible) p.Online = true;
            inParty = CurrentParty != null && CurrentParty.Members.Any(m => m.UserId == userId);
            if (inParty)
                CurrentParty!.ReplaceMember(MemberFor(p, CurrentParty.Members.First(m => m.UserId == userId).IsOwner));
        }
        RaisePresenceChanged(userId);
        if (inParty) RaisePartyChanged();
    }

    /// <summary>
    /// Scripted avatar upload: store the bytes and set the person's avatar URL,
    /// clearing it for <c>null</c>. Their friend entry, incoming requests,
    /// invites and party slot all pick up the new URL.
    /// </summary>
    public void SetAvatar(Guid userId, byte[]? image)
    {
        bool inParty;
        lock (Gate)
        {
            if (!People.TryGetValue(userId, out var p)) return;
            // A null image clears the avatar; otherwise each upload gets a fresh URL, even for the
            // same bytes.
            p.AvatarUrl = image == null ? null : StoreAvatar(image);

            // Every other place an affiliation appears carries its own copy, so
            // an avatar change re-images all of them, not just the party slot.
            if (FriendsById.TryGetValue(userId, out var f))
                FriendsById[userId] = f with { AvatarUrl = p.AvatarUrl };
            // Requests and invites are records in lists, so matching entries are replaced in place
            // by index.
            for (int i = 0; i < Incoming.Count; i++)
                if (Incoming[i].OtherUserId == userId)
                    Incoming[i] = Incoming[i] with { OtherAvatarUrl = p.AvatarUrl };
            for (int i = 0; i < Invites.Count; i++)
                if (Invites[i].FromUserId == userId)
                    Invites[i] = Invites[i] with { FromAvatarUrl = p.AvatarUrl };

            inParty = CurrentParty != null && CurrentParty.Members.Any(m => m.UserId == userId);
            if (inParty)
                CurrentParty!.ReplaceMember(MemberFor(p, CurrentParty.Members.First(m => m.UserId == userId).IsOwner));
        }
        // The friends-changed event fires even for someone who is not a friend; listeners must
        // tolerate that.
        RaiseFriendsChanged();
        RaisePresenceChanged(userId);
        if (inParty) RaisePartyChanged();
    }

    /// <summary>Every person with id and display name, for tooling that picks by name.</summary>
    public IReadOnlyList<(Guid UserId, string Name)> AllPeople()
    { lock (Gate) return People.Values.Select(p => (p.Id, p.Name)).ToList(); }

    /// <summary>
    /// Set any person's presence directly (friends, my party members, strangers)
    /// and raise a presence event. Party membership and invisibility are left as
    /// they are. No-op for an unknown id.
    /// </summary>
    public void SetPresence(Guid userId, FakePresence presence)
    {
        lock (Gate)
        {
            if (!People.TryGetValue(userId, out var p)) return;
            ApplyPresence(p, presence);
        }
        RaisePresenceChanged(userId);
    }

    /// <summary>Bring one more person into my party: an online friend first, otherwise a new stranger.</summary>
    public SocialResult AddMemberToMyParty()
    {
        FakePerson? p;
        lock (Gate)
        {
            if (CurrentParty == null) return SocialError.NotInParty;
            // A party holds at most 6 members; this limit is used throughout this file.
            if (CurrentParty.Members.Count >= SocialLimits.MaxPartySize) return SocialError.PartyFull;

            var inParty = CurrentParty.Members.Select(m => m.UserId).ToHashSet();
            // Blocked people in either direction are skipped. Friends come from FriendsById, and
            // each of them is expected to have a People entry.
            p = FriendsById.Keys
                .Where(id => !inParty.Contains(id) && !IsBlockedEitherWay(id))
                .Select(id => People[id])
                .FirstOrDefault(x => x.Online);
        }
        // If no friend is available, a new stranger is created outside the lock, since NewPerson
        // takes Gate itself.
        p ??= NewPerson(presence: FakePresence.InDota2);
        return AddKnownMember(p.Id);
    }

    /// <summary>Add a specific person to my party, even if they are not a friend.</summary>
    internal SocialResult AddKnownMember(Guid userId)
    {
        PartyMessage line;
        FakeParty party;
        FakePerson p;
        lock (Gate)
        {
            if (CurrentParty == null) return SocialError.NotInParty;
            // Adding someone already in the party counts as success and posts nothing.
            if (CurrentParty.Members.Any(m => m.UserId == userId)) return SocialResult.Success;
            if (CurrentParty.Members.Count >= SocialLimits.MaxPartySize) return SocialError.PartyFull;
            if (!People.TryGetValue(userId, out var found)) return SocialError.NotFound;
            party = CurrentParty;
            p = found;
            // Joining forces the person online and gives them a default game.
            p.Online = true;           // a join means they are at the keys
            p.Game ??= "Dota 2";
            p.RemotePartyCode = null;  // they leave whatever party they were in
            // New members are never owners and take the current time as JoinedAt.
            party.Members.Add(MemberFor(p));
            line = SysLine(PartySystemEvent.MemberJoined, p.Name);
        }
        PostToParty(line, false);
        RaisePartyChanged();
        RaisePresenceChanged(userId);
        RaisePresenceChanged(MeId);
        return SocialResult.Success;
    }

    /// <summary>Leave or get kicked out of my party; the backend follows with <see cref="ExitParty"/>.</summary>
    internal void LeaveCurrentAsMe(PartyEndReason reason)
    {
        lock (Gate)
        {
            var party = CurrentParty;
            if (party == null) return;
            var me = party.Members.FirstOrDefault(m => m.UserId == MeId);
            // The party may lack me; in that case only the remote codes below are set.
            if (me != default)
            {
                party.Members.Remove(me);
                party.History.Add(SysLine(reason == PartyEndReason.YouWereKicked
                    ? PartySystemEvent.MemberKicked : PartySystemEvent.MemberLeft, me.DisplayName));
                // Owner succession follows the same earliest-JoinedAt rule as RemoveMember.
                if (me.IsOwner && party.Members.Count > 0)
                {
                    var heir = party.Members.OrderBy(m => m.JoinedAt).First();
                    party.ReplaceMember(heir with { IsOwner = true });
                    party.OwnerId = heir.UserId;
                }
            }
            // The remaining members stay together in this party, now remote from my point of view,
            // so presence keeps reporting their party.
            foreach (var m in party.Members)
                if (People.TryGetValue(m.UserId, out var p)) p.RemotePartyCode = party.Code;
        }
        ExitParty(reason);
    }

    /// <summary>I am kicked out of my party.</summary>
    public void KickMe() => LeaveCurrentAsMe(PartyEndReason.YouWereKicked);

    /// <summary>
    /// The whole party goes at once. The people who were in it are free again
    /// (their <see cref="FakePerson.RemotePartyCode"/> goes); my own plumbing is
    /// torn down by <see cref="ExitParty"/>.
    /// </summary>
    public void DissolveParty()
    {
        lock (Gate)
        {
            if (CurrentParty == null) return;
            // Members are freed before the list is cleared, so no one keeps a code for a party
            // that no longer exists.
            foreach (var m in CurrentParty.Members)
                if (People.TryGetValue(m.UserId, out var p)) p.RemotePartyCode = null;
            CurrentParty.Members.Clear();
        }
        ExitParty(PartyEndReason.PartyDissolved);
    }

    /// <summary>
    /// The leader leaves my party while I stay. <c>true</c> makes me the
    /// longest-tenured remaining member, so leadership passes to me; <c>false</c>
    /// makes another member the heir. Fills the party first up to two members
    /// (three when the heir is someone else), and makes a non-me member the
    /// leader if needed.
    /// </summary>
    public void LeaderLeaves(bool transferToMe)
    {
        // This does nothing when not in a party.
        if (CurrentParty == null) return;
        // Self-lead needs the leader and me. The other case needs a third member, so that a non-me
        // heir exists.
        int wanted = transferToMe ? 2 : 3;
        while (true)
        {
            int count;
            lock (Gate) count = CurrentParty?.Members.Count ?? 0;
            // The loop stops at the target, at the cap, or when an add fails, so it cannot spin.
            if (count >= wanted || count >= SocialLimits.MaxPartySize) break;
            if (!AddMemberToMyParty().Ok) break;
        }
        Guid leaderId;
        lock (Gate)
        {
            var party = CurrentParty!;
            // If filling fell short, the scenario stops without raising anything.
            if (party.Members.Count < 2) return;
            var now = DateTimeOffset.UtcNow;
            // An existing non-me owner is kept as leader. Otherwise the first non-me member is
            // promoted, and every other owner flag is cleared first so there is exactly one owner.
            var leader = party.Members.FirstOrDefault(m => m.IsOwner && m.UserId != MeId)
                         ?? party.Members.First(m => m.UserId != MeId);
            if (!leader.IsOwner)
            {
                foreach (var o in party.Members.Where(m => m.IsOwner).ToList())
                    party.ReplaceMember(o with { IsOwner = false });
                party.ReplaceMember(leader with { IsOwner = true });
                party.OwnerId = leader.UserId;
            }
            leaderId = leader.UserId;

            // The heir becomes the longest-tenured non-leader: me for the
            // self-lead scenario, anyone else for the other.
            var heir = transferToMe
                ? party.Members.First(m => m.UserId == MeId)
                : party.Members.FirstOrDefault(m => m.UserId != MeId && m.UserId != leaderId);
            if (heir == null) return;
            var heirNow = party.Members.First(m => m.UserId == heir.UserId);
            // JoinedAt is rewritten so RemoveMember's earliest-joined rule picks the chosen heir:
            // the heir gets 2 h ago and the other non-leaders 30 min ago. The leader keeps its own
            // JoinedAt and is removed anyway.
            party.ReplaceMember(heirNow with { JoinedAt = now.AddHours(-2) });
            foreach (var o in party.Members.Where(m => m.UserId != heir.UserId && m.UserId != leaderId).ToList())
                party.ReplaceMember(o with { JoinedAt = now.AddMinutes(-30) });
        }
        RaisePartyChanged();
        // RemoveMember transfers ownership and posts both the leave line and the successor line.
        RemoveMember(leaderId, PartySystemEvent.MemberLeft);
    }

    /// <summary>Toggle party lock (leader action), posting the shared system line.</summary>
    public void ToggleLock()
    {
        PartyMessage line;
        lock (Gate)
        {
            var party = CurrentParty;
            if (party == null) return;
            party.Locked = !party.Locked;
            // The line names the current owner, or is empty if there is none.
            string byName = party.Members.FirstOrDefault(m => m.IsOwner)?.DisplayName ?? "";
            line = SysLine(party.Locked ? PartySystemEvent.Locked : PartySystemEvent.Unlocked, byName);
        }
        PostToParty(line, false);
        RaisePartyChanged();
    }

    /// <summary>Leader toggles the party's Wingman off/on.</summary>
    public void ToggleWingmanInParty()
    {
        PartyMessage line;
        lock (Gate)
        {
            var party = CurrentParty;
            if (party == null) return;
            party.WingmanEnabled = !party.WingmanEnabled;
            string byName = party.Members.FirstOrDefault(m => m.IsOwner)?.DisplayName ?? "";
            line = SysLine(party.WingmanEnabled ? PartySystemEvent.WingmanEnabled : PartySystemEvent.WingmanDisabled, byName);
        }
        PostToParty(line, false);
        RaisePartyChanged();
    }

    /// <summary>Leader mutes me.</summary>
    public void LeaderMutesMe(bool muted)
    {
        lock (Gate)
        {
            var me = CurrentParty?.Members.FirstOrDefault(m => m.UserId == MeId);
            if (me == null) return;
            CurrentParty!.ReplaceMember(me with { MutedByLeader = muted });
        }
        RaisePartyChanged();
        // The mic-mute event is raised after the party event, so listeners already see
        // MutedByLeader updated.
        _voice.RaiseMicMute(MeId);
    }

    /// <summary>A random party member other than me, or null when there is none.</summary>
    private Guid? RandomOtherMember()
    {
        lock (Gate)
        {
            var others = CurrentParty?.Members.Where(m => m.UserId != MeId).Select(m => m.UserId).ToList();
            return others == null || others.Count <= 0 ? null : others[NextInt(0, others.Count)];
        }
    }

    /// <summary>A member (a random teammate by default, else me) speaks for a while.</summary>
    public void MemberSpeaks(Guid? userId = null, double seconds = 3)
    {
        var who = userId ?? RandomOtherMember() ?? MeId;
        _voice.StartSpeaking(who, seconds);
    }

    /// <summary>Toggle a member's own mic mute (a random teammate by default).</summary>
    public void ToggleMemberMicMute(Guid? userId = null)
    {
        // Unlike speaking, this has no fallback to me and does nothing when there are no
        // teammates.
        if ((userId ?? RandomOtherMember()) is { } who)
            _voice.ToggleSelfMute(who);
    }

    /// <summary>Wingman speaks in the party voice on behalf of a random teammate (or me).</summary>
    public void WingmanSpeaksInParty(double seconds = 6)
    {
        var who = RandomOtherMember() ?? MeId;
        _voice.StartWingman(who, seconds);
    }

    /// <summary>
    /// Set the simulated network state and let voice react to it.
    /// </summary>
    public void SetNetworkDown(bool down)
    {
        NetworkDown = down;
        // NetworkDown is only a flag here; voice is the part told about the change.
        _voice.OnNetworkChanged(down);
    }

    /// <summary>Cycle my own voice state: disconnected → connecting → connected → reconnecting → failed → connecting.</summary>
    public VoiceState CycleVoiceState()
    {
        // Failed, and any other state, goes to Connecting, which closes the cycle.
        VoiceState next = _voice.State switch
        {
            VoiceState.Disconnected => VoiceState.Connecting,
            VoiceState.Connecting => VoiceState.Connected,
            VoiceState.Connected => VoiceState.Reconnecting,
            VoiceState.Reconnecting => VoiceState.Failed,
            _ => VoiceState.Connecting,
        };
        _voice.ForceState(next);
        return next;
    }

    // ---------------------------------------------- inbound messages & voice

    /// <summary>A random teammate posts a chat line (the given text, or a canned one).</summary>
    public void IncomingText(string? text = null)
    {
        // There must be a teammate to speak; otherwise nothing is posted.
        if (RandomOtherMember() is not { } mate) return;
        string name;
        // Name lookup falls back to "?" for a member with no People entry.
        lock (Gate) name = People.TryGetValue(mate, out var p) ? p.Name : "?";
        PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.Text, DateTimeOffset.UtcNow,
            mate, name, text ?? Pick(MemberLines), null, null, null, WingmanContextSource.None, null, null, null, null, null), true);
    }

    /// <summary>Wingman answers a random teammate's live-match question in the open party.</summary>
    public void IncomingWingmanReply()
    {
        if (RandomOtherMember() is not { } mate) return;
        string name;
        lock (Gate) name = People.TryGetValue(mate, out var p) ? p.Name : "?";
        PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.Wingman, DateTimeOffset.UtcNow,
            null, "Wingman", CannedWingmanReply, mate, name, "Dota 2",
            WingmanContextSource.LiveMatch, null, null, null, null, null), true);
    }

    /// <summary>A random teammate shares Wingman's reasoning with the party: a
    /// lead paragraph above the card.</summary>
    public void IncomingSharedReply()
    {
        if (RandomOtherMember() is not { } mate) return;
        string name;
        lock (Gate) name = People.TryGetValue(mate, out var p) ? p.Name : "?";
        // The canned text is split into a lead paragraph and a card body; the card is the message
        // text and the lead is a separate field.
        var (lead, card) = SharedReplyText.Split(CannedSharedReply);
        PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.SharedReply, DateTimeOffset.UtcNow,
            mate, name, card, null, null, null, WingmanContextSource.None, "Dota 2", lead, null, null, null), true);
    }

    /// <summary>The canned Wingman answer, whatever the question.</summary>
    public static string CannedAnswerFor(string question) => CannedWingmanReply;

    /// <summary>Image from a random member, in the open party.</summary>
    /// <param name="animated">
    /// A clip — eight frames of content that actually changes, so the
    /// player has something to animate.
    /// </param>
    public void IncomingImage(bool animated = false, string? caption = null)
    {
        if (RandomOtherMember() is not { } mate) return;
        string name;
        lock (Gate) name = People.TryGetValue(mate, out var p) ? p.Name : "?";
        var upload = animated
            ? PartyMediaEncoder.EncodeClip(Enumerable.Range(0, 8).Select(i => SampleCaptureJpeg(1280, 720, i)).ToList())
            : PartyMediaEncoder.EncodeStill(SampleCaptureJpeg(1920, 1080, 0), PartyCaptureType.Screenshot);
        var msg = new PartyMessage(Guid.NewGuid(), PartyMessageKind.Image, DateTimeOffset.UtcNow,
            mate, name, caption ?? (animated ? "did you see that gank?" : "where do we go from here?"), null, null, null, WingmanContextSource.None, null, null, null, null,
            new PartyAttachment(upload.Mime, upload.Width, upload.Height, upload.Bytes.Length, upload.CaptureType, null));
        // Bytes are kept by message id before posting, so a handler that fetches the image on the
        // event finds them.
        lock (Gate) Images[msg.Id] = upload.Bytes;
        PostToParty(msg, true);
    }

    /// <summary>
    /// A group of 2–10 images from a random member, alternating capture types;
    /// the caption goes on the last one.
    /// </summary>
    public void IncomingImageGroup(int count = 3, string? caption = null)
    {
        if (RandomOtherMember() is not { } mate) return;
        string name;
        lock (Gate) name = People.TryGetValue(mate, out var p) ? p.Name : "?";
        var groupId = Guid.NewGuid();
        // The count is clamped: 1 becomes 2, and 50 becomes 10.
        count = Math.Clamp(count, 2, 10);
        for (int i = 0; i < count; i++)
        {
            // The frame index steps by 3 so neighbouring images in the group differ visibly.
            var upload = PartyMediaEncoder.EncodeStill(SampleCaptureJpeg(1600, 900, i * 3),
                i % 2 == 0 ? PartyCaptureType.Screenshot : PartyCaptureType.LastScene);
            var msg = new PartyMessage(Guid.NewGuid(), PartyMessageKind.Image, DateTimeOffset.UtcNow,
                mate, name, i == count - 1 ? caption ?? "rate my builds, top to bottom" : "", null, null, null,
                WingmanContextSource.None, null, null, null, null,
                new PartyAttachment(upload.Mime, upload.Width, upload.Height, upload.Bytes.Length, upload.CaptureType,
                    new PartyImageGroup(groupId, i, count)));
            lock (Gate) Images[msg.Id] = upload.Bytes;
            // Only the first image counts as unread, so a group adds 1 to the unread count, not
            // one per image.
            PostToParty(msg, i == 0);
        }
    }

    /// <summary>
    /// A generated JPEG of a simple game-like scene; <paramref name="frame"/>
    /// moves the sprite so consecutive frames differ.
    /// </summary>
    public static byte[] SampleCaptureJpeg(int w, int h, int frame)
    {
        // This is RGB24: 3 bytes per pixel, stride w*3.
        var px = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            var i = (y * w + x) * 3;
            // A diagonal band through the centre, scaled to the aspect ratio, about h/15 thick.
            bool diag = Math.Abs((x - w / 2) * h / w - (y - h / 2)) < h / 30;
            // The sprite moves w/16 to the right per frame. For example, at w=1280 frame 0 is at
            // x=320 and frame 7 at x=880.
            bool sprite = Math.Abs(x - (w / 4 + frame * w / 16)) < w / 60 && Math.Abs(y - h * 2 / 3) < h / 34;
            bool cursor = Math.Abs(x - w * 3 / 4) < w / 50 && Math.Abs(y - h / 3) < h / 20;
            (byte r, byte g, byte b) = sprite ? ((byte)235, (byte)70, (byte)60)
                : cursor ? ((byte)90, (byte)200, (byte)255)
                : diag ? ((byte)150, (byte)130, (byte)95)
                : ((byte)(30 + x * 40 / w), (byte)(60 + y * 70 / h), (byte)(45 + (x + y) * 30 / (w + h)));
            px[i] = r; px[i + 1] = g; px[i + 2] = b;
        }
        var src = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Rgb24, null, px, w * 3);
        // Quality 90 on WPF's JPEG encoder.
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Someone invites me to their party (optionally already full).</summary>
    public PartyInvite IncomingInvite(bool full = false)
    {
        // A friend who is online and not already with me is preferred; otherwise a new stranger in
        // Dota 2 is created.
        var inviter = PickOnlineFriendNotInMyParty() ?? NewPerson(presence: FakePresence.InDota2);
        var inviterParty = NewParty(inviter.Id);
        PartyMember ownerMember;
        PartyInvite invite;
        lock (Gate)
        {
            inviter.Online = true;
            inviter.Game ??= "Dota 2";
            // The inviter and the extra members carry this code, so presence reports their party
            // size.
            inviter.RemotePartyCode = inviterParty.Code;
            ownerMember = MemberFor(inviter, owner: true);
            inviterParty.Members.Add(ownerMember);
            inviterParty.History.Add(SysLine(PartySystemEvent.PartyCreated, inviter.Name));

            // The owner plus 5 makes 6, which is full; otherwise the party has 2 members.
            int size = full ? 5 : 1;
            for (int i = 0; i < size; i++)
            {
                var m = NewPerson(presence: FakePresence.InDota2);
                m.RemotePartyCode = inviterParty.Code;
                inviterParty.Members.Add(MemberFor(m));
                inviterParty.History.Add(SysLine(PartySystemEvent.MemberJoined, m.Name));
            }

            inviterParty.History.Add(new PartyMessage(Guid.NewGuid(), PartyMessageKind.Text, DateTimeOffset.UtcNow.AddMinutes(-1),
                inviter.Id, inviter.Name, "queueing ranked in 5, join up", null, null, null, WingmanContextSource.None, null, null, null, null, null));

            var now = DateTimeOffset.UtcNow;
            // The invite expires 10 minutes after it is sent and carries the party's member count
            // at invite time.
            invite = new PartyInvite(Guid.NewGuid(), inviterParty.Id, inviterParty.Code, inviter.Id, inviter.Name, inviter.Game,
                inviterParty.Members.Count, now, now.AddMinutes(SocialLimits.PartyInvitePendingMinutes), inviter.AvatarUrl);
            Invites.Add(invite);
        }
        RaiseInviteReceived(invite);
        // The party-changed event fires too, because the invites list is part of party state.
        RaisePartyChanged();
        RaisePresenceChanged(inviter.Id);
        return invite;
    }

    /// <summary>Fill the latest inviter's party to the limit and drop the invite.</summary>
    public void FillLatestInviterParty() => EndLatestInvite(fill: true);

    /// <summary>The latest inviter's party empties and the invite is dropped.</summary>
    public void EndLatestInviterParty() => EndLatestInvite(fill: false);

    private void EndLatestInvite(bool fill)
    {
        lock (Gate)
        {
            if (Invites.Count == 0) return;
            // Only the most recent invite is affected.
            var invite = Invites[^1];
            if (PartiesByCode.TryGetValue(invite.Code, out var party))
            {
                // Filling adds strangers up to 6 without posting system lines. Clearing leaves the
                // members' RemotePartyCode set.
                if (fill) while (party.Members.Count < SocialLimits.MaxPartySize)
                {
                    var m = NewPerson(presence: FakePresence.InDota2);
                    m.RemotePartyCode = party.Code;
                    party.Members.Add(MemberFor(m));
                }
                else party.Members.Clear();
            }
            Invites.RemoveAt(Invites.Count - 1);
        }
        RaisePartyChanged();
    }

    /// <summary>Someone declines my outgoing Dota invite.</summary>
    public void FriendDeclinesMyInvite()
    {
        Guid declinerId;
        // This picks the first online friend outside my party; with none, Guid.Empty comes back
        // and no event fires.
        lock (Gate) declinerId = FriendsById.Keys.FirstOrDefault(IsOnlineOutsideMyParty);
        if (declinerId != default) RaiseInviteDeclined(declinerId);
    }

    /// <summary>Clear incoming invites and incoming friend requests — a clean notification menu for screenshots.</summary>
    public void ClearWaiting()
    {
        lock (Gate) { Invites.Clear(); Incoming.Clear(); }
        RaiseFriendsChanged();
        RaisePartyChanged();
    }

    /// <summary>Push the latest invite's absolute expiry into the past (countdown beats).</summary>
    public void ExpireLatestInvite()
    {
        lock (Gate)
        {
            if (Invites.Count == 0) return;
            var invite = Invites[^1];
            // The invite and its party are both backdated by one second, so either can drive the
            // expired countdown.
            Invites[^1] = invite with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) };
            if (PartiesByCode.TryGetValue(invite.Code, out var party))
                party.InviteExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        }
        RaisePartyChanged();
    }

    private FakePerson? PickOnlineFriendNotInMyParty()
    {
        lock (Gate)
        {
            var inParty = CurrentParty?.Members.Select(m => m.UserId).ToHashSet() ?? new HashSet<Guid>();
            // People[id] throws if a friend has no People entry.
            var candidates = FriendsById.Keys.Where(id => !inParty.Contains(id) && People[id].Online).Select(id => People[id]).ToList();
            return candidates.Count > 0 ? candidates[NextInt(0, candidates.Count)] : null;
        }
    }

    /// <summary>
    /// Put my fake world back: no party, no people, no requests or invites,
    /// then the seed mockup world again if <paramref name="seedMockupWorld"/>.
    /// </summary>
    public void ResetWorld(bool seedMockupWorld)
    {
        // The party is exited first, outside the lock, so its dissolve events fire while the world
        // is still populated.
        if (CurrentParty != null) ExitParty(PartyEndReason.PartyDissolved);
        lock (Gate)
        {
            People.Clear();
            FriendsById.Clear();
            Incoming.Clear();
            Outgoing.Clear();
            BlockedList.Clear();
            Invites.Clear();
            PartiesByCode.Clear();
            Messages.Clear();
            UnreadCount = 0;
            PendingInviteCode = null;
        }
        // ImageUploadFails and the voice idle minutes are not reset.
        NetworkDown = false;
        if (seedMockupWorld)
            SeedMockupWorld();
        RaiseFriendsChanged();
        RaisePartyChanged();
        RaiseChatChanged();
        // Only my own presence event is raised here; views refresh everyone else from the friends
        // event.
        RaisePresenceChanged(MeId);
    }

    private bool IsOnlineOutsideMyParty(Guid id)
    {
        // This reads People and CurrentParty without taking Gate, so callers must hold it, as
        // FriendDeclinesMyInvite does.
        return People.TryGetValue(id, out var p) && p.Online && (CurrentParty?.Members.Any(m => m.UserId == id) != true);
    }
}
