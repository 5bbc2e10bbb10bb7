/*
 * Sends chat, draft-pick, in-game detection, profile-warm and summarize requests to server
 * functions over one shared HttpClient, and turns their replies into response objects for the
 * caller. The three streaming methods share one path: check the login, serialise an anonymous
 * payload, and send through HttpUploadRetry with a factory that rebuilds the request on each try.
 * They then read newline-delimited JSON frames, firing throttled partial-text and status callbacks
 * until a done or error frame. Failures become a fixed user-facing message while the detail goes
 * to RequestLog and ErrorReportClient. Only the chat path can leave signals and research-offer
 * frames to a background reader, sharing the stream through a StreamOwnership object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvodex
{
    /// <summary>
    /// The class has no instance fields; everything it holds is static, so every instance shares
    /// the one HttpClient and the endpoint names below.
    /// </summary>
    public class OpenAiChatClient
    {
        /// <summary>A parsed pre-stream limit block.</summary>
        internal sealed class InlineLimit
        {
            /// <summary>
            /// Short kind code set by TryParseInlineLimit: daily, rate or input, mapped from the
            /// wire values daily_limit, rate_limit and input_too_large; it is copied to
            /// ChatApiResponse.LimitKind.
            /// </summary>
            public string Kind = "";
            /// <summary>
            /// Text shown to the user in place of the reply; the parser rejects blocks whose
            /// message is missing or blank, so a returned limit always carries a non-blank one.
            /// </summary>
            public string Message = "";
            /// <summary>
            /// Set only when retry_after_seconds is a JSON number; a missing field or any other
            /// JSON kind leaves it null.
            /// </summary>
            public int? RetryAfterSeconds;
            /// <summary>
            /// ResetsAt and Window are passed through as the raw strings the server sent, with no
            /// date or format parsing here.
            /// </summary>
            public string ResetsAt;
            public string Window;
        }

        /// <summary>
        /// Recognise the worker's structured pre-stream limit block:
        /// {"error":"daily_limit"|"rate_limit"|"input_too_large","message":...}.
        /// </summary>
        private static InlineLimit TryParseInlineLimit(string body)
        {
            // Null, empty or whitespace bodies mean no limit block, so the caller falls through to
            // its status-code handling.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                // Any parse failure, such as a plain-text or HTML error body, lands in the catch
                // below and yields null rather than an exception.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                // The error field must be a JSON string; a numeric or object error value is
                // treated as no limit block.
                if (!root.TryGetProperty("error", out var err) || err.ValueKind != JsonValueKind.String)
                    return null;
                // Unknown error codes map to null and reject the block, so only the three listed
                // codes ever produce an InlineLimit; for example {"error":"quota"} returns null.
                var kind = err.GetString() switch
                {
                    "daily_limit" => "daily",
                    "rate_limit" => "rate",
                    "input_too_large" => "input",
                    _ => null
                };
                if (kind == null) return null;
                var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
                // A recognised kind with no usable message still returns null, because the message
                // is what the caller shows in place of the generic error text.
                if (string.IsNullOrWhiteSpace(message)) return null;
                var lim = new InlineLimit { Kind = kind, Message = message };
                // GetInt32 throws for a number with a fraction or outside the int range, such as
                // 1.5; that exception reaches the catch and discards the whole block, not just
                // this field.
                if (root.TryGetProperty("retry_after_seconds", out var r) && r.ValueKind == JsonValueKind.Number)
                    lim.RetryAfterSeconds = r.GetInt32();
                if (root.TryGetProperty("resets_at", out var ra) && ra.ValueKind == JsonValueKind.String)
                    lim.ResetsAt = ra.GetString();
                if (root.TryGetProperty("window", out var w) && w.ValueKind == JsonValueKind.String)
                    lim.Window = w.GetString();
                return lim;
            }
            catch { return null; }
        }
        /// <summary>
        /// One shared client for all requests, so the connection pool and the 160-second limit
        /// apply to every call. The timeout covers the headers; a streamed reply read after them
        /// is bounded by the caller's token or, for picks and in-game reads, the same span.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            // Recycle pooled connections after 5 min so stale ones are retired.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // The same 160-second span seeds replyTimeout in the picks and in-game methods, so
            // changing it changes both the header wait here and their total reply budget. HTTP/2
            // is requested, and RequestVersionOrLower lets the connection settle on HTTP/1.1 when
            // the server does not offer 2.
            Timeout = TimeSpan.FromSeconds(160),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        /// <summary>
        /// Returned as Text on every transport, status and error-frame failure of the streaming
        /// methods, so users never see raw server output; the raw detail goes only to RequestLog
        /// and ErrorReportClient.
        /// </summary>
        private const string GenericErrorMessage = "Oops, something went wrong. Please try again.";

        // The Dota 2 picks request and the in-game detection talk to their own
        // workers, not the shared chat endpoint. Responses are NDJSON.
        private const string Dota2PicksEndpoint = "dota2-picks-assistant-v2";
        /// <summary>
        /// Both names are appended to /functions/v1/ under the auth client's base URL, the same
        /// prefix the chat, warm and summarize calls use.
        /// </summary>
        private const string Dota2InGameEndpoint = "dota2-ingame-detect-v2";

        /// <summary>
        /// The shared Ask round-trip. Optional params are omitted from the
        /// request (sent as null) when not set.
        /// </summary>
        public async Task<ChatApiResponse> AskAsync(
            AppIdentity identity,
            List<ChatMessage> recentWindow,
            string userText,
            string base64Screenshot,
            string systemPrompt,
            string gameContext,
            string contextNote = "",
            bool optimizeForVoice = false,
            Action<string> onPartialText = null,
            Action<string> onStatus = null,
            string screenshotSource = null,
            string chatGameName = null,
            int? screenWidth = null,
            int? screenHeight = null,
            int? captureWidth = null,
            int? captureHeight = null,
            string base64Audio = null,
            Action<string> onTranscript = null,
            string replyLanguage = null,
            string voiceLanguageCode = null,
            string videoContext = null,
            List<string> liveEntities = null,
            string liveGameContext = null,
            string ownEntity = null,
            string externalPlayerId = null,
            bool dotaAllRoles = false,
            CancellationToken cancellationToken = default,
            IReadOnlyList<string> additionalScreenshots = null,
            object party = null,
            string currentMatchId = null,
            string ownRole = null,
            string ownRoleSource = null,
            bool imageNotes = false,
            IReadOnlyList<string> priorScreenshots = null,
            int? priorTurnsAgo = null,
            string priorKind = null,
            IReadOnlyDictionary<string, List<string>> heroPool = null,
            bool? heroPoolOnly = null,
            IReadOnlyList<string> signalKeys = null,
            Action<ChatSignals> onSignals = null,
            IReadOnlyDictionary<string, string> wowSections = null,
            string pendingOfferGame = null,
            bool? willSpeak = null,
            bool researchOffers = false,
            bool rememberedLine = false,
            string pendingResearchOfferId = null,
            string researchOfferId = null,
            string researchBriefId = null,
            Action<ResearchOffer> onResearchOffer = null,
            string depth = null)
        {
            // Auth first, so every caller shows the logged-out text below.
            if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false))
            {
                // Nothing is built, sent or logged in this case; RequestLog holds no record of a
                // logged-out attempt.
                return new ChatApiResponse { Text = $"[Not logged in - please restart {identity.DisplayName} and sign in.]", IsError = true };
            }

            // Heroes without picks are dropped from the pool.
            var heroPoolPayload = heroPool != null
                ? heroPool.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value)
                : null;
            // System.Text.Json writes unset values as JSON null by default, so each empty optional
            // field below reaches the server as null. Empty collections are nulled, and flags like
            // imageNotes become true or null, never false. The turn count and kind for prior
            // images travel only with at least one prior screenshot. Unlike the picks method, a
            // hero pool whose heroes all have zero picks is still sent as an empty object, and
            // heroPoolOnly follows it.
            var requestBodyJson = JsonSerializer.Serialize(new
            {
                systemPrompt,
                messages = HistoryWithMatchIds(recentWindow, currentMatchId),
                userText,
                base64Audio,
                base64Screenshot,
                additionalScreenshots = additionalScreenshots is { Count: > 0 } ? additionalScreenshots : null,
                gameContext = string.IsNullOrEmpty(gameContext) ? null : gameContext,
                turnGame = chatGameName,
                contextNote = string.IsNullOrEmpty(contextNote) ? null : contextNote,
                screenshotSource,
                optimizeForVoice,
                screenWidth,
                screenHeight,
                captureWidth,
                captureHeight,
                replyLanguage,
                voiceLanguageCode,
                videoContext,
                liveEntities,
                ownEntity,
                liveGameContext,
                externalPlayerId,
                dotaAllRoles,
                party,
                currentMatchId,
                ownRole,
                ownRoleSource,
                imageNotes = imageNotes ? (bool?)true : null,
                imageRefs = priorScreenshots is { Count: > 0 } ? priorScreenshots : null,
                imageRefTurnsAgo = priorScreenshots is { Count: > 0 } ? priorTurnsAgo : null,
                imageRefKind = priorScreenshots is { Count: > 0 } ? priorKind : null,
                heroPool = heroPoolPayload,
                heroPoolOnly = heroPoolPayload == null ? null : heroPoolOnly,
                signalKeys = signalKeys is { Count: > 0 } ? signalKeys : null,
                wowSections = wowSections is { Count: > 0 } ? wowSections : null,
                pendingOffer = pendingOfferGame != null ? new { game = pendingOfferGame } : null,
                willSpeak,
                researchOffers = researchOffers ? (bool?)true : null,
                rememberedLine = rememberedLine ? (bool?)true : null,
                pendingResearchOffer = pendingResearchOfferId != null ? new { offerId = pendingResearchOfferId } : null,
                researchOffer = researchOfferId != null ? new { id = researchOfferId, briefId = researchBriefId } : null,
                depth
            });

            // The log entry records screenshot sizes, not their contents. With a 1000-character
            // primary and two extras of 500, screenshotCount is 3 and imageBase64Length is 2000.
            // With no primary screenshot, the lifted int? addition makes the length null and the
            // count 0 even if extra screenshots exist.
            var logEntry = new
            {
                timestampUtc = DateTime.UtcNow,
                systemPrompt,
                contextNote,
                history = recentWindow.Select(h => new { h.Role, h.Text }),
                userText,
                hasScreenshot = base64Screenshot != null,
                screenshotCount = base64Screenshot != null ? 1 + (additionalScreenshots?.Count ?? 0) : 0,
                imageBase64Length = base64Screenshot?.Length + (additionalScreenshots?.Sum(s => s.Length) ?? 0),
                videoContext,
                liveEntities,
                ownEntity,
                liveGameContext,
                externalPlayerId
            };

            // Switches to "read" once headers arrive; the outer catch passes it to
            // NetworkErrorText.Describe so a failure is labelled by whether it happened before or
            // after the response started.
            string requestPhase = "send";
            try
            {
                // The upload wrapper retries a pre-response transport failure
                // on a freshly-built request.
                var response = await HttpUploadRetry.SendAsync(Http,
                    () =>
                    {
                        // The factory runs once per attempt because an HttpRequestMessage cannot
                        // be sent twice; each try gets fresh content and reads
                        // AuthStore.Current.AccessToken at that moment.
                        var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAuthClient.SupabaseUrl}/functions/v1/chat-validation")
                        {
                            Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json"),
                            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken) }
                        };
                        // Identity headers and the region pin are applied inside the factory too,
                        // so a retried attempt carries them as well.
                        req.AddLanvodexHeaders(identity);
                        SupabaseAuthClient.ApplyRegionPin(req);
                        return req;
                    },
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);
                // Whoever outlives this method disposes the reader + response.
                using var ownership = new StreamOwnership(response);

                requestPhase = "read";
                if (!response.IsSuccessStatusCode)
                {
                    // The limit block is checked before the 402 test, so a 402 response carrying a
                    // recognised limit body returns the limit message rather than
                    // SessionLimitReached.
                    var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A structured limit block is surfaced instead of the generic error text.
                    if (TryParseInlineLimit(err) is { } inlineLimit)
                    {
                        // Only the kind is logged, and no error report is sent for a limit, unlike
                        // the generic status path below.
                        RequestLog.Record(new { request = logEntry, limit = inlineLimit.Kind });
                        return new ChatApiResponse
                        {
                            Text = inlineLimit.Message,
                            LimitKind = inlineLimit.Kind,
                            LimitRetryAfterSeconds = inlineLimit.RetryAfterSeconds,
                            LimitResetsAt = inlineLimit.ResetsAt,
                            LimitWindow = inlineLimit.Window
                        };
                    }
                    // A 402 with no recognised limit body means the session limit; Text is not set
                    // here, so the caller must check SessionLimitReached before Text.
                    if (response.StatusCode == HttpStatusCode.PaymentRequired)
                    {
                        RequestLog.Record(new { request = logEntry, error = "session_limit_reached" });
                        return new ChatApiResponse { SessionLimitReached = true };
                    }
                    // Any other non-success status puts the raw body in the log and report, for
                    // example "API error 500: upstream timeout", while the user sees only the
                    // generic text.
                    var msg = $"API error {(int)response.StatusCode}: {err}";
                    RequestLog.Record(new { request = logEntry, error = msg });
                    ErrorReportClient.ReportApiErrorAsync(msg, "chat"); // fire-and-forget
                    return new ChatApiResponse { Text = GenericErrorMessage, IsError = true };
                }

                // The result is filled by the terminal frame; until one arrives it holds only
                // defaults, which the fallback after the loop replaces.
                var result = new ChatApiResponse();
                var accumulatedText = new StringBuilder();
                // Set by done, error or empty_transcript; if none arrives, the cut-short or
                // no-reply handling after the loop decides the result.
                bool sawTerminalLine = false;
                // Elapsed time drives the 100 ms throttle in the delta case. With
                // lastEmitElapsedMs at -1000, a first delta at 5 ms gives 1005, which is at least
                // 100, and emits; one at 60 ms gives 55 and is skipped; one at 110 ms gives 105
                // and emits again.
                var emitStopwatch = Stopwatch.StartNew();
                // Sentinel guarantees the FIRST delta emits.
                long lastEmitElapsedMs = -1000;
                // The stream and reader are registered with ownership rather than wrapped in
                // using, because on a hand-off they must stay open after this method returns.
                var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var reader = new StreamReader(stream);
                ownership.Add(reader, stream);
                // Either flag ends the loop before the next line is read, leaving any frames after
                // the terminal line in the reader for ReadLateFramesAsync.
                bool wantSignals = false;
                bool wantResearch = false;
                string line;
                while (!wantSignals && !wantResearch && (line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
                {
                    // Blank lines between frames are skipped; any other line must be valid JSON,
                    // since a parse failure throws out to the generic catch and the whole reply
                    // becomes an error.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // A frame without a type, or with an unknown type, matches no case and is
                    // ignored.
                    var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

                    switch (type)
                    {
                        case "delta":
                            // A delta whose text property is missing appends nothing, and
                            // StringBuilder.Append of a null string is also a no-op.
                            accumulatedText.Append(root.TryGetProperty("text", out var d) ? d.GetString() : "");
                            // Throttle the callbacks only — accumulatedText keeps growing.
                            if (emitStopwatch.ElapsedMilliseconds - lastEmitElapsedMs >= 100)
                            {
                                lastEmitElapsedMs = emitStopwatch.ElapsedMilliseconds;
                                onPartialText?.Invoke(accumulatedText.ToString());
                            }
                            break;

                        // Transcript frames go only to onTranscript and never into the reply text.
                        case "transcript":
                            if (root.TryGetProperty("text", out var tr))
                                onTranscript?.Invoke(tr.GetString() ?? "");
                            break;

                        // Status phases are passed straight through; heartbeat frames reuse the
                        // same callback with the literal "heartbeat", so onStatus handlers must
                        // recognise that value.
                        case "status":
                            if (root.TryGetProperty("phase", out var ph))
                                onStatus?.Invoke(ph.GetString() ?? "");
                            break;

                        case "heartbeat":
                            onStatus?.Invoke("heartbeat");
                            break;

                        // The done frame's text wins over the streamed deltas; the accumulated
                        // text is used only when text is absent or JSON null. Numeric fields
                        // default to 0 when absent, so a done frame with no usage data logs zero
                        // tokens and zero cost.
                        case "done":
                            sawTerminalLine = true;
                            result.Text = root.TryGetProperty("text", out var dt) ? dt.GetString() ?? accumulatedText.ToString() : accumulatedText.ToString();
                            result.Model = root.TryGetProperty("model", out var dm) ? dm.GetString() ?? "" : "";
                            result.InputTokens = root.TryGetProperty("inputTokens", out var dit) ? dit.GetInt32() : 0;
                            result.OutputTokens = root.TryGetProperty("outputTokens", out var dot) ? dot.GetInt32() : 0;
                            result.WebSearches = root.TryGetProperty("webSearches", out var dws) ? dws.GetInt32() : 0;
                            result.EstimatedCostUsd = root.TryGetProperty("estimatedCostUsd", out var dc) ? dc.GetDouble() : 0;
                            result.UsageEventId = root.TryGetProperty("usageEventId", out var due) ? due.GetString() : null;
                            result.SessionId = root.TryGetProperty("sessionId", out var ds) ? ds.GetString() : null;
                            // Only a literal JSON true counts; a string "true" or a missing field
                            // both give false.
                            result.UsedPlayerData = root.TryGetProperty("usedPlayerData", out var dup) && dup.ValueKind == JsonValueKind.True;
                            // The helper parsers below return null or empty parts for missing
                            // sections, so a minimal done frame still yields a usable result.
                            result.MatchFacts = ParseMatchFacts(root);
                            (result.Seen, result.ReattachTurns, result.ReattachMinutes) = ParseImageMemory(root);
                            result.Remembered = ParseRemembered(root);
                            // The three offer fields are read only when they are JSON strings; any
                            // other kind leaves them null.
                            result.OfferReply = root.TryGetProperty("offerReply", out var depOr) && depOr.ValueKind == JsonValueKind.String
                                ? depOr.GetString() : null;
                            result.OfferKind = root.TryGetProperty("offerKind", out var depOk) && depOk.ValueKind == JsonValueKind.String
                                ? depOk.GetString() : null;
                            result.OfferId = root.TryGetProperty("offerId", out var depOi) && depOi.ValueKind == JsonValueKind.String
                                ? depOi.GetString() : null;
                            // A research offer frame follows the terminal line.
                            wantResearch = onResearchOffer != null
                                && root.TryGetProperty("researchPending", out var dep)
                                && dep.ValueKind == JsonValueKind.True;
                            // Signals may arrive inline in the done frame; ChatSignals.Parse
                            // returning null means none were inline, and only then does
                            // signalsPending decide whether to wait for a later frame.
                            if (onSignals != null)
                            {
                                var done = ChatSignals.Parse(root);
                                if (done != null) RaiseSignals(onSignals, done);
                                else
                                    wantSignals = root.TryGetProperty("signalsPending", out var dsp) && dsp.ValueKind == JsonValueKind.True; // signals frame follows the terminal line
                            }
                            break;

                        // An error frame ends the reply with the generic text; the server message
                        // goes only to the error report, while the log records the generic text as
                        // the response.
                        case "error":
                            sawTerminalLine = true;
                            var errMsg = root.TryGetProperty("message", out var es) ? es.GetString() ?? "Unknown error" : "Unknown error";
                            result.Text = GenericErrorMessage;
                            result.IsError = true;
                            ErrorReportClient.ReportApiErrorAsync(errMsg, "chat"); // fire-and-forget
                            break;

                        // An empty transcript ends the reply with no text and no error flag; Text
                        // is not set and the fallback below is skipped, so callers key off
                        // EmptyTranscript.
                        case "empty_transcript":
                            sawTerminalLine = true;
                            result.EmptyTranscript = true;
                            break;
                    }
                }

                // Signals/research frames ride past the terminal line: hand the
                // reader off so they are read after this method returns.
                if (((wantSignals && onSignals != null) || wantResearch) && ownership.HandOff())
                {
                    // The returned task is not awaited, so this method returns while the late
                    // frames are still being read. Only the callbacks that were asked for are
                    // passed, so the background reader stops as soon as those frames arrive.
                    _ = ReadLateFramesAsync(reader, ownership,
                        wantSignals ? onSignals : null,
                        wantResearch ? onResearchOffer : null);
                }

                // One final unthrottled emit delivers deltas the 100 ms throttle held back; it
                // fires even when no delta arrived, with an empty string.
                onPartialText?.Invoke(accumulatedText.ToString());

                // No terminal line: keep the streamed text if any arrived.
                if (!sawTerminalLine)
                {
                    // For example, a stream that sends two deltas and then closes returns their
                    // text plus the cut-short note, with IsError left false.
                    if (accumulatedText.Length > 0)
                    {
                        result.Text = accumulatedText.ToString() + "\n\n(This reply may have been cut short - ask again if something's missing.)";
                    }
                    else
                    {
                        result.Text = GenericErrorMessage;
                        result.IsError = true;
                        var reason = $"Stream ended without a completed response and no text arrived";
                        ErrorReportClient.ReportApiErrorAsync(reason, "chat"); // fire-and-forget
                    }
                }

                // Every completed stream path ends in this one log record; the early returns above
                // log their own.
                RequestLog.Record(new { request = logEntry, response = result.Text, inputTokens = result.InputTokens, outputTokens = result.OutputTokens, webSearches = result.WebSearches, estimatedCostUsd = result.EstimatedCostUsd });
                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller-initiated cancels rethrow without logging or reporting.
                throw;
            }
            catch (Exception ex)
            {
                // Also reached by a timeout-driven cancel, since the filter above matches only
                // when the caller's token is cancelled; Describe gets the phase so a timeout
                // waiting for headers and one mid-stream are told apart.
                var connErr = NetworkErrorText.Describe(ex, requestPhase);
                RequestLog.Record(new { request = logEntry, error = connErr });
                ErrorReportClient.ReportApiErrorAsync(connErr, "chat");
                return new ChatApiResponse { Text = GenericErrorMessage, IsError = true };
            }
        }

    /// <summary>
    /// Sends a draft screenshot to the picks function and streams the reply with the same frame
    /// handling as AskAsync, without transcript, empty_transcript or late frames. It takes no
    /// cancellation token; replyTimeout bounds it instead. Its done frame also carries detection
    /// slots and pick details.
    /// </summary>
    public async Task<Dota2PicksResponse> AskDota2PicksAsync(
        AppIdentity identity,
        List<ChatMessage> recentWindow,
        string base64Image,
        string nickname,
        string instructions = null,
        string contextNote = null,
        string chatSessionId = null,
        string gsiOwnHero = null,
        bool personalize = true,
        int? dotaPosition = null,
        string gsiTeam = null,
        int? gsiTeamSlot = null,
        string dotaClientLanguage = null,
        bool optimizeForVoice = false,
        IReadOnlyList<string> bannedHeroes = null,
        string liveGameContext = null,
        Action<string> onPartialText = null,
        Action<string> onStatus = null,
        IReadOnlyDictionary<string, List<string>> heroPool = null,
        bool onlyFromPool = true)
    {
        // Same logged-out reply as AskAsync, returned before any request or log entry is made.
        if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false))
        {
            return new Dota2PicksResponse { Text = $"[Not logged in - please restart {identity.DisplayName} and sign in.]", IsError = true };
        }

        // Heroes without picks are dropped; an empty pool is not shipped.
        var heroPoolPayload = heroPool != null
            ? heroPool.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value)
            : null;
        // Unlike AskAsync, a pool left empty after filtering is sent as null, while onlyFromPool
        // is always sent and defaults to true. History messages carry only role and text, with no
        // match ids.
        var requestBodyJson = JsonSerializer.Serialize(new
        {
            base64Image,
            nickname,
            instructions,
            contextNote,
            chatSessionId,
            gsiOwnHero,
            personalize,
            dotaPosition,
            gsiTeam,
            gsiTeamSlot,
            dotaClientLanguage,
            optimizeForVoice,
            bannedHeroes,
            liveGameContext,
            heroPool = heroPoolPayload is { Count: > 0 } ? heroPoolPayload : null,
            onlyFromPool,
            messages = recentWindow.Select(h => new { role = h.Role, text = h.Text })
        });

        // The log keeps the image length instead of the image, and stores the gsi fields under
        // dota-prefixed names.
        var logEntry = new
        {
            timestampUtc = DateTime.UtcNow,
            nickname,
            instructions,
            contextNote,
            history = recentWindow.Select(h => new { h.Role, h.Text }),
            imageBase64Length = base64Image.Length,
            dotaGsiOwnHero = gsiOwnHero,
            dotaPersonalize = personalize,
            dotaPosition,
            dotaGsiTeam = gsiTeam,
            dotaGsiTeamSlot = gsiTeamSlot,
            dotaClientLanguage
        };

        // The client timeout ends once the headers arrive; this one bounds the streamed reply too.
        using var replyTimeout = new CancellationTokenSource(Http.Timeout);
        // Same send and read labelling as AskAsync. replyTimeout starts counting when it is
        // created, before the send, so it bounds the whole exchange: if headers arrive at 150 s,
        // only about 10 s remain for the body.
        string requestPhase = "send";
        try
        {
            // No cancellation token is passed here, unlike in AskAsync. The request ends when the
            // stream ends, the HttpClient timeout fires before the headers, or replyTimeout fires.
            using var response = await HttpUploadRetry.SendAsync(Http,
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAuthClient.SupabaseUrl}/functions/v1/{Dota2PicksEndpoint}")
                    {
                        Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json"),
                        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken) }
                    };
                    req.AddLanvodexHeaders(identity);
                    SupabaseAuthClient.ApplyRegionPin(req);
                    return req;
                },
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            requestPhase = "read";
            // Here 402 is tested before any body is read and before the general status check, so
            // no limit block is parsed on this endpoint; any 402 means the session limit.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                RequestLog.Record(new { request = logEntry, error = "session_limit_reached" });
                return new Dota2PicksResponse { SessionLimitReached = true };
            }

            if (!response.IsSuccessStatusCode)
            {
                // The error body read is bounded by replyTimeout; a timeout here is caught below
                // and reported as a read-phase failure.
                var err = await response.Content.ReadAsStringAsync(replyTimeout.Token).ConfigureAwait(false);
                var msg = $"API error {(int)response.StatusCode}: {err}";
                RequestLog.Record(new { request = logEntry, error = msg });
                ErrorReportClient.ReportApiErrorAsync(msg, "dota2-picks-assistant");
                return new Dota2PicksResponse { Text = GenericErrorMessage, IsError = true };
            }

                // Reply text is built as in AskAsync: throttled deltas, with the done frame's text
                // preferred over streamed text.
                var result = new Dota2PicksResponse();

                // NDJSON line stream: status frames drive the thinking-state label,
                // deltas carry text, and "done"/"error" end the request.

            var accumulatedText = new StringBuilder();
            bool sawTerminalLine = false;
            // Throttle fires the events, not the accumulator (see AskAsync above).
            var emitStopwatch = Stopwatch.StartNew();
            // Sentinel guarantees the FIRST delta emits (see AskAsync above).
            long lastEmitElapsedMs = -1000;
            // Plain using declarations fit here because nothing reads the stream after return;
            // reader, stream and response are disposed in reverse order when the method exits.
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            string line;
            // Reading continues until the server closes the stream, even after a terminal frame,
            // so any later frames are still processed and a later done replaces an earlier result.
            while ((line = await reader.ReadLineAsync(replyTimeout.Token).ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

                switch (type)
                {
                    case "delta":
                        accumulatedText.Append(root.TryGetProperty("text", out var d) ? d.GetString() : "");
                        if (emitStopwatch.ElapsedMilliseconds - lastEmitElapsedMs >= 100)
                        {
                            lastEmitElapsedMs = emitStopwatch.ElapsedMilliseconds;
                            onPartialText?.Invoke(accumulatedText.ToString());
                        }
                        break;

                    case "status":
                        if (root.TryGetProperty("phase", out var ph))
                            onStatus?.Invoke(ph.GetString() ?? "");
                        break;

                    case "heartbeat":
                        onStatus?.Invoke("heartbeat");
                        break;

                    // Besides the AskAsync usage fields, done carries the detection note, the
                    // player's pick and the profile fetch outcome, each taken as-is; GetString
                    // throws on a non-string value, which ends in the generic catch.
                    case "done":
                        sawTerminalLine = true;
                        result.Text = root.TryGetProperty("text", out var dt) ? dt.GetString() ?? accumulatedText.ToString() : accumulatedText.ToString();
                        result.Model = root.TryGetProperty("model", out var dm) ? dm.GetString() ?? "" : "";
                        result.InputTokens = root.TryGetProperty("inputTokens", out var dit) ? dit.GetInt32() : 0;
                        result.OutputTokens = root.TryGetProperty("outputTokens", out var dot) ? dot.GetInt32() : 0;
                        result.WebSearches = root.TryGetProperty("webSearches", out var dws) ? dws.GetInt32() : 0;
                        result.EstimatedCostUsd = root.TryGetProperty("estimatedCostUsd", out var dc) ? dc.GetDouble() : 0;
                        result.UsageEventId = root.TryGetProperty("usageEventId", out var due) ? due.GetString() : null;
                        result.SessionId = root.TryGetProperty("sessionId", out var ds) ? ds.GetString() : null;
                        result.DetectionNote = root.TryGetProperty("detectionNote", out var dn) ? dn.GetString() : null;
                        result.PlayerPick = root.TryGetProperty("playerPick", out var dpk) ? dpk.GetString() : null;
                        result.PlayerProfileFetchOutcome = root.TryGetProperty("playerProfileFetchOutcome", out var dpfo) ? dpfo.GetString() : null;
                        // Detection stays null unless detection.slots is an array; TryGetProperty
                        // on a non-object detection value throws and reaches the catch below. Each
                        // array element becomes one DraftSlot, in server order.
                        if (root.TryGetProperty("detection", out var detEl) && detEl.TryGetProperty("slots", out var slotsEl) && slotsEl.ValueKind == JsonValueKind.Array)
                        {
                            result.Detection = new List<DraftSlot>();
                            foreach (var sEl in slotsEl.EnumerateArray())
                            {
                                result.Detection.Add(ParseDraftSlot(sEl));
                            }
                        }
                        break;

                    // The server message goes to the report under this endpoint's tag; the user
                    // and the log see only the generic text.
                    case "error":
                        sawTerminalLine = true;
                        var errMsg = root.TryGetProperty("message", out var es) ? es.GetString() ?? "Unknown error" : "Unknown error";
                        result.Text = GenericErrorMessage;
                        result.IsError = true;
                        ErrorReportClient.ReportApiErrorAsync(errMsg, "dota2-picks-assistant");
                        break;
                    }
                }
            // Final emit delivers text the throttle held back, or an empty string if no delta
            // arrived.
            onPartialText?.Invoke(accumulatedText.ToString());

            // No terminal line: keep the streamed text if any arrived.
            if (!sawTerminalLine)
            {
                if (accumulatedText.Length > 0)
                {
                    result.Text = accumulatedText.ToString() + "\n\n(This reply may have been cut short - ask again if something's missing.)";
                }
                else
                {
                    result.Text = GenericErrorMessage;
                    result.IsError = true;
                    var reason = "Stream ended without a completed response and no text arrived";
                    ErrorReportClient.ReportApiErrorAsync(reason, "dota2-picks-assistant");
                }
            }

            // Successful and cut-short replies share this log record; the early returns above log
            // their own.
            RequestLog.Record(new { request = logEntry, response = result.Text, inputTokens = result.InputTokens, outputTokens = result.OutputTokens, webSearches = result.WebSearches, estimatedCostUsd = result.EstimatedCostUsd });
            return result;
        }
        catch (Exception ex)
        {
            // Catches every failure, including replyTimeout cancellation and malformed frames;
            // with no caller token there is no cancel to rethrow.
            var connErr = NetworkErrorText.Describe(ex, requestPhase);
            RequestLog.Record(new { request = logEntry, error = connErr });
            ErrorReportClient.ReportApiErrorAsync(connErr, "dota2-picks-assistant");
            return new Dota2PicksResponse { Text = GenericErrorMessage, IsError = true };
        }
    }

    // In-game draft detection (live captures) on its own worker.
    public async Task<Dota2PicksResponse> AskDota2InGameAsync(
        AppIdentity identity,
        List<ChatMessage> recentWindow,
        string base64Image,
        string instructions = null,
        string contextNote = null,
        string gsiOwnHero = null,
        bool personalize = true,
        int? dotaPosition = null,
        string gsiTeam = null,
        int? gsiTeamSlot = null,
        bool optimizeForVoice = false,
        string liveGameContext = null,
        Action<string> onPartialText = null,
        Action<string> onStatus = null)
    {
        // Mirrors the picks method step by step; the differences are the endpoint, the report tag,
        // and a payload without nickname, session id, client language, bans or hero pool.
        if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false))
        {
            return new Dota2PicksResponse { Text = $"[Not logged in - please restart {identity.DisplayName} and sign in.]", IsError = true };
        }

        // The anonymous type's member names are serialised as written, so these names are the wire
        // property names.
        var requestBodyJson = JsonSerializer.Serialize(new
        {
            base64Image,
            instructions,
            contextNote,
            gsiOwnHero,
            personalize,
            dotaPosition,
            gsiTeam,
            gsiTeamSlot,
            optimizeForVoice,
            liveGameContext,
            messages = recentWindow.Select(h => new { role = h.Role, text = h.Text })
        });

        var logEntry = new
        {
            timestampUtc = DateTime.UtcNow,
            instructions,
            contextNote,
            history = recentWindow.Select(h => new { h.Role, h.Text }),
            imageBase64Length = base64Image.Length,
            dotaGsiOwnHero = gsiOwnHero,
            dotaPersonalize = personalize,
            dotaPosition,
            dotaGsiTeam = gsiTeam,
            dotaGsiTeamSlot = gsiTeamSlot
        };

        // The client timeout ends once the headers arrive; this one bounds the streamed reply too.
        using var replyTimeout = new CancellationTokenSource(Http.Timeout);
        // replyTimeout bounds the whole exchange here as in the picks method, since it starts
        // before the send.
        string requestPhase = "send";
        try
        {
            // No caller token: only the HttpClient timeout until headers and replyTimeout for the
            // body reads can end a stalled request.
            using var response = await HttpUploadRetry.SendAsync(Http,
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAuthClient.SupabaseUrl}/functions/v1/{Dota2InGameEndpoint}")
                    {
                        Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json"),
                        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken) }
                    };
                    req.AddLanvodexHeaders(identity);
                    SupabaseAuthClient.ApplyRegionPin(req);
                    return req;
                },
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            requestPhase = "read";
            // Any 402 means the session limit here, whatever the body says.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                RequestLog.Record(new { request = logEntry, error = "session_limit_reached" });
                return new Dota2PicksResponse { SessionLimitReached = true };
            }

            if (!response.IsSuccessStatusCode)
            {
                // The error body read is bounded by replyTimeout, and a timeout is caught below as
                // a read-phase failure.
                var err = await response.Content.ReadAsStringAsync(replyTimeout.Token).ConfigureAwait(false);
                var msg = $"API error {(int)response.StatusCode}: {err}";
                RequestLog.Record(new { request = logEntry, error = msg });
                ErrorReportClient.ReportApiErrorAsync(msg, "dota2-ingame-detect");
                return new Dota2PicksResponse { Text = GenericErrorMessage, IsError = true };
            }

            var result = new Dota2PicksResponse();
            var accumulatedText = new StringBuilder();
            bool sawTerminalLine = false;
            // Throttle fires the events, not the accumulator (see AskAsync above).
            var emitStopwatch = Stopwatch.StartNew();
            // Sentinel guarantees the FIRST delta emits (see AskAsync above).
            long lastEmitElapsedMs = -1000;
            // Disposed in reverse order when the method exits, since no reading continues after
            // return.
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var reader = new StreamReader(stream);
            string line;
            // Reads until the server closes the stream, even past a terminal frame, with every
            // read bounded by replyTimeout.
            while ((line = await reader.ReadLineAsync(replyTimeout.Token).ConfigureAwait(false)) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

                switch (type)
                {
                    case "delta":
                        accumulatedText.Append(root.TryGetProperty("text", out var d) ? d.GetString() : "");
                        if (emitStopwatch.ElapsedMilliseconds - lastEmitElapsedMs >= 100)
                        {
                            lastEmitElapsedMs = emitStopwatch.ElapsedMilliseconds;
                            onPartialText?.Invoke(accumulatedText.ToString());
                        }
                        break;

                    case "status":
                        if (root.TryGetProperty("phase", out var ph))
                            onStatus?.Invoke(ph.GetString() ?? "");
                        break;

                    case "heartbeat":
                        onStatus?.Invoke("heartbeat");
                        break;

                    // The done frame is read field for field like the picks method, including the
                    // detection slots through ParseDraftSlot.
                    case "done":
                        sawTerminalLine = true;
                        result.Text = root.TryGetProperty("text", out var dt) ? dt.GetString() ?? accumulatedText.ToString() : accumulatedText.ToString();
                        result.Model = root.TryGetProperty("model", out var dm) ? dm.GetString() ?? "" : "";
                        result.InputTokens = root.TryGetProperty("inputTokens", out var dit) ? dit.GetInt32() : 0;
                        result.OutputTokens = root.TryGetProperty("outputTokens", out var dot) ? dot.GetInt32() : 0;
                        result.WebSearches = root.TryGetProperty("webSearches", out var dws) ? dws.GetInt32() : 0;
                        result.EstimatedCostUsd = root.TryGetProperty("estimatedCostUsd", out var dc) ? dc.GetDouble() : 0;
                        result.UsageEventId = root.TryGetProperty("usageEventId", out var due) ? due.GetString() : null;
                        result.SessionId = root.TryGetProperty("sessionId", out var ds) ? ds.GetString() : null;
                        result.DetectionNote = root.TryGetProperty("detectionNote", out var dn) ? dn.GetString() : null;
                        result.PlayerPick = root.TryGetProperty("playerPick", out var dpk) ? dpk.GetString() : null;
                        result.PlayerProfileFetchOutcome = root.TryGetProperty("playerProfileFetchOutcome", out var dpfo) ? dpfo.GetString() : null;
                        if (root.TryGetProperty("detection", out var detEl) && detEl.TryGetProperty("slots", out var slotsEl) && slotsEl.ValueKind == JsonValueKind.Array)
                        {
                            result.Detection = new List<DraftSlot>();
                            foreach (var sEl in slotsEl.EnumerateArray())
                            {
                                result.Detection.Add(ParseDraftSlot(sEl));
                            }
                        }
                        break;

                    // Error frames are reported under the in-game tag; the user sees only the
                    // generic text.
                    case "error":
                        sawTerminalLine = true;
                        var errMsg = root.TryGetProperty("message", out var es) ? es.GetString() ?? "Unknown error" : "Unknown error";
                        result.Text = GenericErrorMessage;
                        result.IsError = true;
                        ErrorReportClient.ReportApiErrorAsync(errMsg, "dota2-ingame-detect");
                        break;
                }
            }

            onPartialText?.Invoke(accumulatedText.ToString());

            // Same partial-progress fallback as AskAsync above.
            if (!sawTerminalLine)
            {
                if (accumulatedText.Length > 0)
                {
                    result.Text = accumulatedText.ToString() + "\n\n(This reply may have been cut short - ask again if something's missing.)";
                }
                else
                {
                    result.Text = GenericErrorMessage;
                    result.IsError = true;
                    var reason = $"Stream ended without a completed response and no text arrived";
                    ErrorReportClient.ReportApiErrorAsync(reason, "dota2-ingame-detect");
                }
            }

            RequestLog.Record(new { request = logEntry, response = result.Text, inputTokens = result.InputTokens, outputTokens = result.OutputTokens, webSearches = result.WebSearches, estimatedCostUsd = result.EstimatedCostUsd });
            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including replyTimeout firing mid-stream or a malformed frame, returns
            // the generic text after logging and reporting.
            var connErr = NetworkErrorText.Describe(ex, requestPhase);
            RequestLog.Record(new { request = logEntry, error = connErr });
            ErrorReportClient.ReportApiErrorAsync(connErr, "dota2-ingame-detect");
            return new Dota2PicksResponse { Text = GenericErrorMessage, IsError = true };
        }
    }

    // Draft slot wire shape (same on both dota2 endpoints).
    private static DraftSlot ParseDraftSlot(JsonElement el)
    {
        // String fields are taken only from JSON strings, numbers only from JSON numbers, and
        // IsMine only from a literal true; anything else leaves the default. Status differs: it
        // calls GetString on any present value, which throws for a number or object. Locked has
        // three states: a missing property leaves lk as a default element whose kind is Undefined,
        // so absent gives null, true gives true, false gives false.
        var slot = new DraftSlot
        {
            Side = el.TryGetProperty("side", out var sd) && sd.ValueKind == JsonValueKind.String ? sd.GetString() : null,
            IsMine = el.TryGetProperty("isMine", out var im) && im.ValueKind == JsonValueKind.True,
            Status = el.TryGetProperty("status", out var ss) ? ss.GetString() ?? "" : "",
            EntityName = el.TryGetProperty("entityName", out var en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null,
            EntitySlug = el.TryGetProperty("entitySlug", out var eslug) && eslug.ValueKind == JsonValueKind.String ? eslug.GetString() : null,
            Similarity = el.TryGetProperty("similarity", out var sim) && sim.ValueKind == JsonValueKind.Number ? sim.GetDouble() : (double?)null,
            Role = el.TryGetProperty("role", out var rl) && rl.ValueKind == JsonValueKind.String ? rl.GetString() : null,
            Locked = el.TryGetProperty("locked", out var lk) && lk.ValueKind == JsonValueKind.True ? true : (lk.ValueKind == JsonValueKind.False ? false : (bool?)null),
            SlotIndex = el.TryGetProperty("slotIndex", out var si) && si.ValueKind == JsonValueKind.Number ? si.GetInt32() : (int?)null,
        };
        // Arbitration is attached only when it is an object; its similarity and margin default to
        // 0 rather than null when missing, unlike the slot's own Similarity.
        if (el.TryGetProperty("arbitration", out var arbEl) && arbEl.ValueKind == JsonValueKind.Object)
        {
            slot.Arbitration = new ArbitrationInfo
            {
                Fired = arbEl.TryGetProperty("fired", out var af) && af.ValueKind == JsonValueKind.True,
                Hero = arbEl.TryGetProperty("hero", out var ah) && ah.ValueKind == JsonValueKind.String ? ah.GetString() : null,
                CaptureSim = arbEl.TryGetProperty("captureSim", out var acs) && acs.ValueKind == JsonValueKind.Number ? acs.GetDouble() : 0,
                CaptureMargin = arbEl.TryGetProperty("captureMargin", out var acm) && acm.ValueKind == JsonValueKind.Number ? acm.GetDouble() : 0,
                CoverageOk = arbEl.TryGetProperty("coverageOk", out var acv) && acv.ValueKind == JsonValueKind.True
            };
        }
        return slot;
    }

        /// <summary>
        /// Posts a player id to the profile-warm function and returns the nickname string from its
        /// JSON reply, or null when logged out, on a non-success status, or when nickname is
        /// missing or not a string. There is no try block, so transport failures and a non-JSON
        /// success body reach the caller as exceptions; it sends through Http directly, without the
        /// upload retry.
        /// </summary>
        public async Task<string> WarmDota2StratzProfileAsync(AppIdentity identity, string externalPlayerId)
        {
            if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false))
                return null;

            var requestBodyJson = JsonSerializer.Serialize(new { externalPlayerId });
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseAuthClient.SupabaseUrl}/functions/v1/dota2-stratz-profile-warm")
            {
                Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken);
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);

            // The default completion option buffers the full body, so the 160-second timeout
            // covers the whole exchange here.
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("nickname", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;
        }

        // Chat history with a match id per message; "0" placeholders take the
        // id of the nearest newer message (or the current match).
        internal static List<object> HistoryWithMatchIds(IEnumerable<ChatMessage> window, string currentMatchId)
        {
            // Materialised once so indexes line up between the id pass and the projection, and the
            // source is enumerated only once.
            var messages = window.ToList();
            var ids = new string[messages.Count];
            var carried = currentMatchId;
            // Walks newest to oldest, carrying the last real id. With currentMatchId "C" and ids
            // [null, "A", "0", "0", "B", "0"]: index 5 takes C, index 4 sets carried to B, indexes
            // 3 and 2 take B, index 1 sets A, index 0 stays null, giving [null, A, B, B, B, C].
            // Null ids neither change nor reset the carried id; with currentMatchId null, trailing
            // "0"s stay "0".
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                var id = messages[i].MatchId;
                if (id == "0")
                    id = carried ?? id;
                else if (id != null)
                    carried = id;
                ids[i] = id;
            }
            // Each entry serialises as role, text and matchId, the shape the chat function
            // receives as messages.
            return messages.Select((h, i) => (object)new { role = h.Role, text = h.Text, matchId = ids[i] }).ToList();
        }

        /// <summary>
        /// Returns a result only when remembered is an object with a string linkId and a non-empty
        /// line. Site defaults to an empty string while game may stay null, and factCount is the
        /// length of factIds, 0 when it is not an array. Example:
        /// {"linkId":"x","line":"y","factIds":[1,2]} gives site "", game null and a count of 2.
        /// </summary>
        internal static RememberedFromLink ParseRemembered(JsonElement root)
        {
            if (!root.TryGetProperty("remembered", out var remembered) || remembered.ValueKind != JsonValueKind.Object)
                return null;

            // Local helper: a field that is absent or not a string reads as null.
            string Str(string name) =>
                remembered.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var linkId = Str("linkId");
            var line = linkId != null ? Str("line") : null;
            if (linkId == null || string.IsNullOrEmpty(line))
                return null;

            var factCount = remembered.TryGetProperty("factIds", out var facts) && facts.ValueKind == JsonValueKind.Array
                ? facts.GetArrayLength() : 0;
            return new RememberedFromLink(linkId, Str("site") ?? "", Str("game"), line, factCount);
        }

        /// <summary>
        /// Reads two optional parts of the done frame. seen keeps only non-empty strings, so ["a",
        /// 3, ""] gives ["a"]; a missing seen stays null, which differs from an empty list.
        /// imageReattach supplies turns only when the value fits an Int32, so 2.5 leaves turns
        /// null, and minutes whenever the value reads as a double.
        /// </summary>
        public static (IReadOnlyList<string> Seen, int? ReattachTurns, double? ReattachMinutes) ParseImageMemory(JsonElement root)
        {
            List<string> seen = null;
            if (root.TryGetProperty("seen", out var seenEl) && seenEl.ValueKind == JsonValueKind.Array)
            {
                seen = seenEl.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString() ?? "")
                    .Where(t => t.Length > 0)
                    .ToList();
            }

            int? turns = null;
            double? minutes = null;
            if (root.TryGetProperty("imageReattach", out var reattach) && reattach.ValueKind == JsonValueKind.Object)
            {
                if (reattach.TryGetProperty("turns", out var turnsEl) && turnsEl.TryGetInt32(out var turnsValue))
                    turns = turnsValue;
                if (reattach.TryGetProperty("minutes", out var minutesEl) && minutesEl.TryGetDouble(out var minutesValue))
                    minutes = minutesValue;
            }
            return (seen, turns, minutes);
        }

        /// <summary>
        /// Exceptions thrown by the caller's handler are swallowed so they cannot abort the chat
        /// stream loop or the background late-frame reader.
        /// </summary>
        private static void RaiseSignals(Action<ChatSignals> onSignals, ChatSignals signals)
        {
            try { onSignals(signals); } catch { }
        }

        // Reads the signals / research-offer frames that follow the terminal
        // line, for at most 11 seconds, then releases the stream.
        private static async Task ReadLateFramesAsync(StreamReader reader, StreamOwnership owner, Action<ChatSignals> onSignals, Action<ResearchOffer> onResearchOffer)
        {
            // Each flag clears after its frame is handled, so the loop ends once every requested
            // frame has arrived, when the stream closes, or when the 11-second token cancels a
            // pending read. Other frame types and repeats are skipped.
            bool wantSignals = onSignals != null;
            bool wantResearch = onResearchOffer != null;
            try
            {
                // The 11-second budget starts here, after the chat reply has already been
                // returned; a read still pending then throws and lands in the empty catch.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(11));
                string line;
                while ((wantSignals || wantResearch) && (line = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false)) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    using var doc = JsonDocument.Parse(line);
                    var type = doc.RootElement.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                    if (type == "signals" && wantSignals)
                    {
                        wantSignals = false;
                        var late = ChatSignals.Parse(doc.RootElement);
                        // A signals frame that parses to null raises nothing, but still clears
                        // wantSignals.
                        if (late != null) RaiseSignals(onSignals, late);
                    }
                    else if (type == "research_offer" && wantResearch)
                    {
                        wantResearch = false;
                        // The parsed offer is passed even if Parse returns null; wantResearch is
                        // cleared first, so an exception from Parse or the handler is swallowed
                        // without a later null callback.
                        try { onResearchOffer(ResearchOffer.Parse(doc.RootElement)); } catch { }
                    }
                }
            }
            catch { }
            finally
            {
                // When a research callback was requested, it gets exactly one call per hand-off:
                // the parsed offer above, or null here on timeout, a closed stream or an error.
                if (wantResearch)
                    try { onResearchOffer(null); } catch { } // the research frame never arrived
                // Release runs on every path, so the reader and response handed off by AskAsync
                // are let go once late reading ends.
                owner.Release();
            }
        }

        /// <summary>
        /// Returns null unless matchFacts is an object with a non-empty matchId or a next-match
        /// role; any exception inside, such as a non-string hero name, also yields null.
        /// </summary>
        internal static ChatMatchFacts ParseMatchFacts(JsonElement root)
        {
            // Lists one side's hero names; a missing heroes object or side gives an empty list,
            // and null or empty names are dropped. GetString on a number throws, which the catch
            // below turns into a null result.
            static List<string> Names(JsonElement m, string side)
            {
                if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(side, out var p) || p.ValueKind != JsonValueKind.Array)
                    return new List<string>();
                return p.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrEmpty(x)).ToList();
            }

            try
            {
                if (!root.TryGetProperty("matchFacts", out var mf) || mf.ValueKind != JsonValueKind.Object)
                    return null;

                (string Label, int? Position) Role(string field)
                {
                    if (!mf.TryGetProperty(field, out var r) || r.ValueKind != JsonValueKind.Object)
                        return (null, null);
                    // The label is taken from any present value; the position only from a JSON
                    // number.
                    var label = r.TryGetProperty("label", out var l) ? l.GetString() : null;
                    int? position = r.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Number
                        ? pos.GetInt32() : (int?)null;
                    return (label, position);
                }

                var matchId = mf.TryGetProperty("matchId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
                var (statedRole, statedPosition) = Role("statedRole");
                var (nextLabel, nextPosition) = Role("nextMatchRole");
                // A next-match role counts only when its position is a number, so a label alone is
                // dropped. Example: {"label":"Mid"} with no position gives null, and with no
                // matchId the whole result is null.
                var nextMatchRole = nextPosition.HasValue ? nextLabel : null;
                if (string.IsNullOrEmpty(matchId) && nextMatchRole == null)
                    return null;

                // When heroes is absent, default gives an Undefined element, which Names turns
                // into empty lists.
                var heroes = mf.TryGetProperty("heroes", out var h) ? h : default;
                // matchId is passed on as an empty string when only the next-match role is
                // present.
                return new ChatMatchFacts(matchId ?? "", statedRole, statedPosition, Names(heroes, "radiant"), Names(heroes, "dire"), nextMatchRole);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes one non-streamed request to the summarize function. Every failure, whether logged
        /// out, a non-success status or an exception, returns an empty Text without setting
        /// IsError, so callers detect failure by an empty summary rather than by the flag.
        /// </summary>
        public async Task<ChatApiResponse> SummarizeAsync(string textToCondense, string instructions = null, string summaryType = null, string gameKey = null, string chatSessionId = null, bool extractFacts = false)
        {
            if (!await AuthStore.EnsureValidAsync()) { return new ChatApiResponse { Text = "" }; }

            var requestBodyJson = JsonSerializer.Serialize(new
            {
                textToCondense,
                instructions,
                summaryType,
                gameKey,
                chatSessionId,
                extractFacts
            });

            // Only the bearer token and region pin are added; there is no identity parameter, so
            // the identity headers the other endpoints send are absent.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseAuthClient.SupabaseUrl}/functions/v1/summarize")
            {
                Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken);
            SupabaseAuthClient.ApplyRegionPin(request);

            // The log entry holds the full text being condensed, not just its length.
            var logEntry = new
            {
                timestampUtc = DateTime.UtcNow,
                instructions,
                text = textToCondense,
                summaryType
            };

            try
            {
                // The default completion option buffers the whole body, so the 160-second timeout
                // covers the entire exchange.
                var response = await Http.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // Only the status code is logged; the error body is not read.
                    var err = $"API error {(int)response.StatusCode}";
                    RequestLog.Record(new { request = logEntry, error = err });
                    return new ChatApiResponse { Text = "" };
                }

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;

                // Each field falls back to 0, an empty string or null when missing; a present
                // value of the wrong JSON kind throws and is caught below.
                var result = new ChatApiResponse
                {
                    Text = root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "",
                    Model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "",
                    InputTokens = root.TryGetProperty("inputTokens", out var it) ? it.GetInt32() : 0,
                    OutputTokens = root.TryGetProperty("outputTokens", out var ot) ? ot.GetInt32() : 0,
                    EstimatedCostUsd = root.TryGetProperty("estimatedCostUsd", out var c) ? c.GetDouble() : 0,
                    MemoryExtractionStatus = root.TryGetProperty("memoryExtractionStatus", out var mes) ? mes.GetString() : null,
                    MemoryFactsExtracted = root.TryGetProperty("memoryFactsExtracted", out var mfe) ? mfe.GetInt32() : 0,
                    MemoryFactsInserted = root.TryGetProperty("memoryFactsInserted", out var mfi) ? mfi.GetInt32() : 0,
                    MemoryFactsMerged = root.TryGetProperty("memoryFactsMerged", out var mfm) ? mfm.GetInt32() : 0,
                    MemoryExtractionInputTokens = root.TryGetProperty("memoryExtractionInputTokens", out var mit) ? mit.GetInt32() : 0,
                    MemoryExtractionOutputTokens = root.TryGetProperty("memoryExtractionOutputTokens", out var mot) ? mot.GetInt32() : 0,
                    MemoryExtractionCostUsd = root.TryGetProperty("memoryExtractionCostUsd", out var mec) ? mec.GetDouble() : 0
                };

                RequestLog.Record(new { request = logEntry, response = result.Text, inputTokens = result.InputTokens, outputTokens = result.OutputTokens, estimatedCostUsd = result.EstimatedCostUsd });
                return result;
            }
            catch (Exception ex)
            {
                // The exception message is logged, and nothing is sent to ErrorReportClient on
                // this path.
                RequestLog.Record(new { request = logEntry, error = $"Request failed: {ex.Message}" });
                return new ChatApiResponse { Text = "" };
            }
        }
    }
}
