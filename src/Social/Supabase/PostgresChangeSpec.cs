namespace Lanvodex.Social.Supabase;

/// <summary>
/// One server-side change filter (Phoenix postgres_changes entry): the client declares which
/// row changes it wants on a realtime channel.
/// </summary>
public sealed record PostgresChangeSpec(
    string Event,            // "INSERT" | "UPDATE" | "DELETE" | "*"
    string Table,            // exact table name, e.g. "connections", "friends"
    string Filter,           // PostgREST filter, e.g. "user_id=eq.<uuid>"
    string Schema = "public");
