/*
 * Holds one pending party invite code in the shared backend state under its Gate lock and turns it
 * into calls to the party-invite function. CreateLinkAsync asks the server for a shareable link
 * for the party the backend currently holds. ConsumePendingAsync takes the pending code out of
 * shared state before calling the server, then applies the outcome by entering the returned party
 * or requesting a refresh of friend requests.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanvodex.Social.Supabase;

// Party invite links and pending invite codes, via the party-invite
// Edge Function.
internal sealed class SupabaseInviteService : IInviteService
{
    private readonly SupabaseSocialBackend b;

    public SupabaseInviteService(SupabaseSocialBackend backend) => b = backend;

    public string PendingCode { get { lock (b.Gate) return b.PendingInviteCode; } }

    /// <summary>
    /// What is stored is the result of ExtractPartyCode, not the raw input string.
    /// </summary>
    public void SetPendingCode(string code)
    { lock (b.Gate) b.PendingInviteCode = FriendCode.ExtractPartyCode(code); }

    public async Task<SocialResult<PartyInviteLink>> CreateLinkAsync(Guid partyId)
    {
        lock (b.Gate)
        {
            // A stale cached party id must fail locally instead of issuing a code.
            if (b.CurrentParty is null || b.CurrentParty.Id != partyId)
                return SocialError.NotInParty;
        }
        SocialApi.Reply r = await b.Api
            .CallAsync("party-invite", new { op = "link" }, authenticated: true)
            .ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // A missing code becomes an empty string, so the fallback url is then just InviteLinkBase;
        // a reply without a url gets InviteLinkBase followed by the code.
        string code = SocialJson.Str(r.Body, "code") ?? "";
        return SocialResult<PartyInviteLink>.Success(new PartyInviteLink(code,
            SocialJson.Str(r.Body, "url") ?? SocialLimits.InviteLinkBase + code,
            SocialJson.Time(r.Body, "expiresAt")));
    }

    public async Task<SocialResult<PendingInviteOutcome>> ConsumePendingAsync()
    {
        string code;
        // Taking and clearing the code in one lock means two concurrent calls cannot both send it;
        // the second sees null and reports None.
        lock (b.Gate)
        {
            code = b.PendingInviteCode;
            b.PendingInviteCode = null;
        }
        if (code == null) return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.None);

        SocialApi.Reply r = await b.Api
            .CallAsync("party-invite", new { op = "consume", code }, authenticated: true)
            .ConfigureAwait(false);
        if (!r.Ok)
        {
            // Transport-only failure: re-queue (without clobbering a newer
            // code) so a later attempt retries. Every server-decided
            // outcome is terminal and NOT retried.
            if (r.Error == SocialError.Network)
                lock (b.Gate)
                    if (b.PendingInviteCode == null) b.PendingInviteCode = code;
            return r.Error;
        }
        string outcome = SocialJson.Str(r.Body, "outcome");
        switch (outcome)
        {
            case "joined":
                // Only an object-valued party field is entered; a joined reply without one still
                // reports JoinedParty.
                if (r.Body.TryGetProperty("party", out var p) && p.ValueKind == JsonValueKind.Object)
                    b.EnterParty(p);
                return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.JoinedParty);
            case "friend_request_sent":
                b.RequestRefresh("requests");
                return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.FriendRequestSent);
            case "invalid":
                return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.Invalid);
            // Any other outcome string, including a missing one, is reported as Expired.
            default:
                return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.Expired);
        }
    }
}
