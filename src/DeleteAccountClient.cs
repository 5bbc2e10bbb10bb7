using System.Net.Http.Headers;

namespace Lanvodex;

/// <summary>POST /functions/v1/delete-account with the signed-in user's token. Returns true ONLY on a 2xx, so
/// the caller can distinguish a completed delete from a 401/503/5xx that left the account intact.</summary>
public static class DeleteAccountClient
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Any exception from building or sending the request returns false, so false never confirms
    /// the account was removed.
    /// </summary>
    public static async Task<bool> DeleteAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                SupabaseAuthClient.SupabaseUrl + "/functions/v1/delete-account");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken);
            SupabaseAuthClient.ApplyRegionPin(req);
            var resp = await Http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
