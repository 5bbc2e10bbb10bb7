// Stand-in for the chat functions (chat-validation, dota2-picks-assistant-v2, dota2-ingame-detect-v2,
// dota2-stratz-profile-warm, summarize), player-memory, the two Dota 2 flag functions
// (mark-dota2-detected, report-dota2-installed) and the analytics REST rows (app_sessions,
// analytics_events). No served package answers a chat: each reply is composed from what the request
// carried (the question, each context block, the memory note, the earlier turns) and streamed as
// NDJSON deltas with token counts of what it read and wrote. It cannot see images: a draft read
// fills the player's own slot from the game state it was sent (hero, team, position) and the other
// slots from a draft the player typed in the chat ("allies: A, B; enemies: C, D").
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private sealed record SharedLink(Guid UserId, string? SessionId, string? Game, string Site, string Url, List<string> Facts)
    {
        public DateTime AsOf { get; set; } = DateTime.UtcNow;
    }

    private static readonly ConcurrentDictionary<string, SharedLink> Links = new();
    private static readonly ConcurrentDictionary<string, (string Topic, string Kind)> ResearchOffers = new();
    private static readonly ConcurrentDictionary<Guid, string> ChatSessions = new(), PicksNicknames = new();
    private static readonly ConcurrentDictionary<Guid, bool> SteamTipShown = new();

    /// <summary>The analytics rows written: app_sessions by id, analytics_events in order.</summary>
    public static readonly ConcurrentDictionary<string, JsonObject> AppSessions = new();
    public static readonly ConcurrentQueue<JsonObject> AnalyticsEvents = new();

    private static readonly string[] RoleLabels = ["Safe Lane", "Mid Lane", "Off Lane", "Support", "Hard Support"];

    /// <summary>The position (1–5) a text states: "position 2", "pos 4", "I'm mid", "playing hard support".</summary>
    private static int? StatedPosition(string? text)
    {
        var m = Regex.Match(text ?? "", @"\bpos(?:ition)?\s*([1-5])\b|\b(?:i'?m|i am|playing|play)\s+(?:as\s+|the\s+)?(carry|safe ?lane|mid(?: ?lane)?|off ?lane|hard support|soft support|support)\b",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        if (m.Groups[1].Success) return int.Parse(m.Groups[1].Value);
        return m.Groups[2].Value.ToLowerInvariant().Replace(" ", "") switch
        {
            "carry" or "safelane" => 1,
            "offlane" => 3,
            "support" or "softsupport" => 4,
            "hardsupport" => 5,
            _ => 2,
        };
    }

    private static string Cut(string line) => line.Length > 160 ? line[..157] + "..." : line;

    private static int Tokens(IEnumerable<string?> texts) => texts.Sum(t => t is null ? 0 : Regex.Count(t, @"\w+|[^\w\s]"));

    private static int? Int(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    private static List<string> UserTurns(JsonObject body) =>
        (body["messages"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(m => Str(m, "role") == "user").Select(m => Str(m, "text") ?? "").ToList();

    /// <summary>The first line of a block that says something (not its BEGIN/END frame).</summary>
    private static string FirstLine(string block) =>
        block.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("---")) ?? "";

    /// <summary>Streams the reply as NDJSON: a status, the deltas, the done line, then any late frames.</summary>
    private static async Task StreamAsync(HttpResponse response, string reply, int inputTokens, JsonObject done, List<JsonObject> late)
    {
        response.ContentType = "application/x-ndjson";
        async Task Line(JsonObject o)
        {
            await response.WriteAsync(o.ToJsonString() + "\n");
            await response.Body.FlushAsync();
        }
        await Line(new JsonObject { ["type"] = "status", ["phase"] = "thinking" });
        var words = reply.Split(' ');
        int step = Math.Max(4, words.Length / 20); // about twenty deltas at most
        for (int i = 0; i < words.Length; i += step)
        {
            await Line(new JsonObject { ["type"] = "delta", ["text"] = string.Join(' ', words.Skip(i).Take(step)) + (i + step < words.Length ? " " : "") });
            await Task.Delay(15);
        }
        int outputTokens = Tokens([reply]);
        done["type"] = "done";
        done["text"] = reply;
        done["model"] = "stand-in-composer";
        done["inputTokens"] = inputTokens;
        done["outputTokens"] = outputTokens;
        done["webSearches"] = 0;
        done["estimatedCostUsd"] = Math.Round((inputTokens * 0.15 + outputTokens * 0.6) / 1e6, 8);
        done["usageEventId"] = Guid.NewGuid().ToString();
        await Line(done);
        foreach (var frame in late) await Line(frame);
    }

    private static async Task ChatAsync(HttpContext context)
    {
        if (UserOf(context) is not { } user) { context.Response.StatusCode = 401; return; }
        var body = await BodyAsync(context.Request);
        string question = Str(body, "userText") ?? "";
        string? game = Str(body, "turnGame"), matchId = Str(body, "currentMatchId"), note = Str(body, "contextNote");
        var turns = UserTurns(body);
        var wow = (body["wowSections"] as JsonObject ?? []).Select(s => ("WoW " + s.Key, s.Value?.GetValue<string>())).ToList();
        var done = new JsonObject { ["sessionId"] = ChatSessions.GetOrAdd(user.Id, _ => Guid.NewGuid().ToString()) };
        var late = new List<JsonObject>();

        var reply = new StringBuilder($"You asked: \"{question}\"");
        if (turns.Count > 0)
            reply.Append($"\nEarlier in this chat you asked: \"{turns[0]}\"" + (turns.Count > 1 ? $" and {turns.Count - 1} more." : "."));
        if (note is not null)
        {
            var lines = note.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            reply.Append($"\nYour memory note ({lines.Length} lines) ends with: {Cut(lines[^1])}");
        }
        foreach (var (name, block) in new[] { ("live game", Str(body, "liveGameContext")), ("game", Str(body, "gameContext")) }.Concat(wow))
            if (block is not null) reply.Append($"\nContext received, {name}: {FirstLine(block)}");

        if (StatedPosition(question) is { } position)
        {
            var role = new JsonObject { ["label"] = RoleLabels[position - 1], ["position"] = position };
            reply.Append($"\nNoted: you're playing {RoleLabels[position - 1]} (position {position}) " + (matchId is null ? "next match." : "this match."));
            done["matchFacts"] = matchId is null
                ? new JsonObject { ["nextMatchRole"] = role }
                : new JsonObject { ["matchId"] = matchId, ["statedRole"] = role };
        }

        // Research: an accepted offer runs, an open one is answered, a question about what is new gets one.
        if ((body["researchOffer"] as JsonObject) is { } run && ResearchOffers.TryGetValue(Str(run, "id") ?? "", out var accepted))
            reply.Append($"\nResearch on \"{accepted.Topic}\": the stand-in searches nothing, so this is all it has.");
        if ((body["pendingResearchOffer"] as JsonObject) is { } open && Str(open, "offerId") is { } openId && ResearchOffers.TryGetValue(openId, out var offer))
        {
            bool yes = Regex.IsMatch(question, @"^\s*(yes|yeah|sure|ok|okay|please|do it|go ahead)\b", RegexOptions.IgnoreCase);
            done["offerReply"] = yes ? "accept" : Regex.IsMatch(question, @"^\s*(no|nope)\b", RegexOptions.IgnoreCase) ? "decline" : "not_an_offer";
            if (yes)
            {
                done["offerKind"] = offer.Kind;
                done["offerId"] = openId;
                reply.Append($"\nI'll research \"{offer.Topic}\" with your next question.");
            }
        }
        else if (body["researchOffers"] is not null && Regex.IsMatch(question, @"\b(latest|patch|meta|research)\b", RegexOptions.IgnoreCase))
        {
            string id = Guid.NewGuid().ToString("N");
            ResearchOffers[id] = (question, "web");
            done["researchPending"] = true;
            late.Add(new JsonObject { ["type"] = "research_offer", ["offerId"] = id, ["topic"] = question, ["kind"] = "web", ["capped"] = false });
        }

        // A game the question names that is not the one being played comes back as a late signal.
        var named = Regex.Match(question, @"\b(dota|warcraft|wow)\b", RegexOptions.IgnoreCase);
        string? namedGame = !named.Success ? null : named.Value.StartsWith("d", StringComparison.OrdinalIgnoreCase) ? "Dota 2" : "World of Warcraft";
        if (namedGame is not null && namedGame != game)
        {
            done["signalsPending"] = true;
            late.Add(new JsonObject { ["type"] = "signals", ["signals"] = new JsonObject { ["game_not_detected"] = new JsonObject { ["name"] = namedGame } } });
        }

        // A shared page is remembered as a link with the facts the player gave beside it.
        foreach (Match url in Regex.Matches(question, @"https?://\S+"))
        {
            var facts = Regex.Split(Regex.Replace(question, @"https?://\S+", ""), @"[.!?;]").Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            string linkId = Guid.NewGuid().ToString("N")[..12], site = new Uri(url.Value).Host;
            Links[linkId] = new SharedLink(user.Id, Str(done, "sessionId"), game, site, url.Value, facts.Count > 0 ? facts : [$"shared {url.Value}"]);
            reply.Append($"\nI'll remember what you shared from {site}.");
            if (body["rememberedLine"] is not null)
                done["remembered"] = new JsonObject
                {
                    ["linkId"] = linkId, ["site"] = site, ["line"] = $"Remembered from {site}",
                    ["factIds"] = new JsonArray(Links[linkId].Facts.Select((_, i) => (JsonNode)$"{linkId}-{i}").ToArray()),
                };
        }
        reply.Append($"\nDepth: {Str(body, "depth") ?? "normal"}.");

        int input = Tokens(new[] { question, note, Str(body, "gameContext"), Str(body, "liveGameContext") }.Concat(wow.Select(w => w.Item2)).Concat(turns));
        await StreamAsync(context.Response, reply.ToString(), input, done, late);
    }

    /// <summary>Hero names the player typed after a label, e.g. "enemies: Pudge, Lion and Axe".</summary>
    private static List<string> TypedHeroes(IEnumerable<string> texts, string labels) =>
        texts.Select(t => Regex.Match(t, $@"\b(?:{labels})\s*:\s*([^;\n.]+)", RegexOptions.IgnoreCase)).Where(m => m.Success)
            .Select(m => Regex.Split(m.Groups[1].Value, @",|\band\b").Select(h => h.Trim()).Where(h => h.Length > 0).ToList())
            .LastOrDefault() ?? [];

    private static async Task DraftReadAsync(HttpContext context, bool picks)
    {
        if (UserOf(context) is not { } user) { context.Response.StatusCode = 401; return; }
        var body = await BodyAsync(context.Request);
        var turns = UserTurns(body);
        if (Str(body, "instructions") is { } instructions) turns.Add(instructions);
        string? hero = Str(body, "gsiOwnHero");
        string side = Str(body, "gsiTeam") ?? "radiant", other = side == "dire" ? "radiant" : "dire";
        int? position = Int(body, "dotaPosition") ?? turns.Select(StatedPosition).LastOrDefault(p => p is not null);
        string? heroName = hero is null ? null : string.Join(' ', hero.Replace("npc_dota_hero_", "").Split('_').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w));
        string? role = position is { } p ? RoleLabels[p - 1] : null;
        int mine = Int(body, "gsiTeamSlot") ?? 0;

        var slots = new JsonArray();
        JsonObject Slot(string slotSide, string name, int index, bool isMine = false, string? slotRole = null)
        {
            var slot = new JsonObject
            {
                ["side"] = slotSide, ["isMine"] = isMine, ["status"] = "CONFIRMED", ["entityName"] = name,
                ["entitySlug"] = Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9]+", "_"), ["locked"] = true, ["slotIndex"] = index,
            };
            if (slotRole is not null) slot["role"] = slotRole;
            return slot;
        }
        if (heroName is not null) slots.Add(Slot(side, heroName, mine, true, role));
        var freeIndexes = Enumerable.Range(0, 5).Where(i => i != mine).ToList();
        var allies = TypedHeroes(turns, "allies|my team").Take(4).ToList();
        var enemies = TypedHeroes(turns, "enemies|enemy team|they have").Take(5).ToList();
        for (int i = 0; i < allies.Count; i++) slots.Add(Slot(side, allies[i], freeIndexes[i]));
        for (int i = 0; i < enemies.Count; i++) slots.Add(Slot(other, enemies[i], i));

        string nickname = Str(body, "nickname") ?? "";
        if (picks && nickname.Length > 0) PicksNicknames[user.Id] = nickname;
        int imageBytes = (Str(body, "base64Image")?.Length ?? 0) * 3 / 4;
        var reply = new StringBuilder(picks ? $"Draft read for {nickname} " : "In-game read ");
        reply.Append($"({imageBytes} bytes of image; the stand-in reads the game state and your typed draft, not the picture): ");
        reply.Append(heroName is null ? "your hero is not picked yet" : $"you are {heroName} on {side}" + (role is null ? "" : $" as {role}"));
        reply.Append($". Allies: {(allies.Count > 0 ? string.Join(", ", allies) : "not read")}. Enemies: {(enemies.Count > 0 ? string.Join(", ", enemies) : "not read")}.");
        var done = new JsonObject { ["detection"] = new JsonObject { ["slots"] = slots } };
        if (heroName is not null) done["playerPick"] = heroName;
        else done["detectionNote"] = "Your own hero is not in the game state yet.";
        int input = Tokens(turns.Append(Str(body, "contextNote")).Append(Str(body, "liveGameContext")));
        await StreamAsync(context.Response, reply.ToString(), input, done, []);
    }

    /// <summary>Condenses a memory text: time stamps dropped, each distinct line once and cut short,
    /// the newest lines kept within a third of the input.</summary>
    private static string Condense(string text)
    {
        int budget = Math.Min(text.Length / 3, 2000);
        var kept = new List<string>();
        foreach (var line in text.Split('\n').Select(l => Regex.Replace(l, @"^\[[^\]]*\]\s*", "").Trim()).Where(l => l.Length > 0).Distinct().Reverse())
        {
            string cut = Cut(line);
            if (kept.Sum(k => k.Length + 1) + cut.Length > budget) break;
            kept.Insert(0, cut);
        }
        return string.Join('\n', kept);
    }

    private static IResult SteamTip(HttpContext context, bool seen) =>
        UserOf(context) is { } user
            ? Results.Json(new { showSteamSyncTip = seen && SteamTipShown.TryAdd(user.Id, true) })
            : Results.StatusCode(401);

    /// <summary>Stores a REST row for the bearer's user; the row is logged.</summary>
    private static async Task<IResult> RowAsync(HttpContext context, string table, Action<JsonObject, string> store)
    {
        var body = await BodyAsync(context.Request);
        if (UserOf(context) is not { } user) return Results.StatusCode(401);
        string userId = user.Id.ToString();
        if (body["user_id"] is not null && Str(body, "user_id") != userId) return Results.StatusCode(403);
        store(body, userId);
        Console.WriteLine($"{table} row: {body.ToJsonString()}");
        return Results.StatusCode(context.Request.Method == "PATCH" ? 204 : 201);
    }

    static partial void MapChat(WebApplication app)
    {
        app.MapPost("/functions/v1/chat-validation", ChatAsync);
        app.MapPost("/functions/v1/dota2-picks-assistant-v2", context => DraftReadAsync(context, true));
        app.MapPost("/functions/v1/dota2-ingame-detect-v2", context => DraftReadAsync(context, false));

        app.MapPost("/functions/v1/dota2-stratz-profile-warm", async (HttpContext context) =>
        {
            string id = Str(await BodyAsync(context.Request), "externalPlayerId") ?? "";
            if (UserOf(context) is not { } user) return Results.StatusCode(401);
            if (!Regex.IsMatch(id, @"^\d+$")) return Results.Json(new { error = "not a player id" }, statusCode: 400);
            return PicksNicknames.TryGetValue(user.Id, out var nickname) ? Results.Json(new { nickname }) : Results.Json(new { });
        });

        app.MapPost("/functions/v1/summarize", async (HttpContext context) =>
        {
            var body = await BodyAsync(context.Request);
            if (UserOf(context) is null) return Results.StatusCode(401);
            string text = Str(body, "textToCondense") ?? "", summary = Condense(text);
            int input = Tokens([text, Str(body, "instructions")]), output = Tokens([summary]);
            return Results.Json(new
            {
                text = summary, model = "stand-in-condenser", inputTokens = input, outputTokens = output,
                estimatedCostUsd = Math.Round((input * 0.15 + output * 0.6) / 1e6, 8),
                memoryExtractionStatus = body["extractFacts"]?.GetValue<bool>() == true ? "skipped" : "disabled",
            });
        });

        app.MapPost("/functions/v1/player-memory", async (HttpContext context) =>
        {
            var body = await BodyAsync(context.Request);
            if (UserOf(context) is not { } user) return Results.StatusCode(401);
            var mine = Links.Where(l => l.Value.UserId == user.Id).ToList();
            bool Remove(Func<KeyValuePair<string, SharedLink>, bool> which) =>
                mine.Where(which).Count(l => Links.TryRemove(l.Key, out _)) > 0;
            string linkId = Str(body, "linkId") ?? "";
            switch (Str(body, "method"))
            {
                case "list_links":
                    return Results.Json(new
                    {
                        links = mine.Select(l => new { linkId = l.Key, game = l.Value.Game, site = l.Value.Site, url = l.Value.Url, asOf = l.Value.AsOf.ToString("o"), facts = l.Value.Facts }),
                    });
                case "forget_link":
                    return Results.Json(new { ok = Remove(l => l.Key == linkId) });
                case "refresh_link":
                    var link = mine.FirstOrDefault(l => l.Key == linkId).Value;
                    if (link is null) return Results.Json(new { ok = false, reason = "no such link" });
                    link.AsOf = DateTime.UtcNow;
                    return Results.Json(new { ok = true });
                case "delete_session":
                    Remove(l => l.Value.SessionId == Str(body, "sessionId"));
                    return Results.Json(new { ok = true });
                case "clear_all":
                    Remove(_ => true);
                    return Results.Json(new { ok = true });
                default:
                    return Results.Json(new { error = "unknown method" }, statusCode: 400);
            }
        });

        app.MapPost("/functions/v1/mark-dota2-detected", (HttpContext context) => SteamTip(context, true));
        app.MapPost("/functions/v1/report-dota2-installed", async Task<IResult> (HttpContext context) =>
            SteamTip(context, (await BodyAsync(context.Request))["installed"]?.GetValue<bool>() == true));

        // The explicit result type keeps these from binding as a RequestDelegate, which drops the result.
        app.MapPost("/rest/v1/app_sessions", async Task<IResult> (HttpContext context) =>
            await RowAsync(context, "app_sessions", (row, _) => AppSessions[Str(row, "id") ?? ""] = row));
        // Only the eq operator on id is understood here, while PostgREST also takes other
        // operators and filters on other columns; any other operator is looked up as an empty id.
        app.MapMethods("/rest/v1/app_sessions", ["PATCH"], (HttpContext context, string id) =>
            RowAsync(context, "app_sessions", (change, userId) =>
            {
                // PostgREST filter id=eq.X; no such row of this user's updates nothing.
                if (!AppSessions.TryGetValue(id.StartsWith("eq.") ? id[3..] : "", out var row) || Str(row, "user_id") != userId) return;
                foreach (var field in change.ToList()) row[field.Key] = field.Value?.DeepClone();
            }));
        app.MapPost("/rest/v1/analytics_events", async Task<IResult> (HttpContext context) =>
            await RowAsync(context, "analytics_events", (row, _) => AnalyticsEvents.Enqueue(row)));
    }
}
