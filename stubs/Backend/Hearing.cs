// Stand-in for the transcribe function (speech to text of the player's recordings, with a daily
// allowance of heard audio). Not the real recognizer: Debian's pocketsphinx (its en-us model) hears
// the uploaded WAV after sox has made it 16 kHz mono s16le.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private const int HearingSecondsPerDay = 1800;
    private static readonly ConcurrentDictionary<(Guid, DateOnly), double> HearingSecondsUsed = new();

    static partial void MapHearing(WebApplication app)
    {
        app.MapPost("/functions/v1/transcribe", async (HttpContext context) =>
        {
            var user = UserOf(context);
            if (user == null) return Results.Json(new { error = "Sign in first." }, statusCode: 401);
            string? language = context.Request.Query["language"];
            if (language != null && !language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = $"No recognizer for language {language}." }, statusCode: 400);
            string upload = Path.GetTempFileName(), pcm = upload + ".16k.wav";
            try
            {
                await using (var file = File.Create(upload)) await context.Request.Body.CopyToAsync(file);
                if (await RunToolAsync("sox", "-t", "wav", upload, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", pcm) == null)
                    return Results.Json(new { error = "The body is not a WAV recording." }, statusCode: 400);
                double seconds = (new FileInfo(pcm).Length - 44) / 32000.0;
                var key = (user.Id, DateOnly.FromDateTime(DateTime.UtcNow));
                if (HearingSecondsUsed.GetValueOrDefault(key) + seconds > HearingSecondsPerDay)
                    return Results.Json(new { error = "Today's listening allowance is used up." }, statusCode: 402);
                HearingSecondsUsed.AddOrUpdate(key, seconds, (_, old) => old + seconds);
                // The general language model hardly ever proposes the product's name, so a keyword
                // pass listens for "wingman" (as a vocabulary hint to a real recognizer would) and
                // it takes the place of the words heard over the same stretch.
                var heard = RunToolAsync("pocketsphinx_continuous", "-logfn", "/dev/null", "-time", "yes", "-infile", pcm);
                var wake = RunToolAsync("pocketsphinx_continuous", "-keyphrase", "wingman", "-kws_threshold", "1e-20",
                    "-logfn", "/dev/null", "-time", "yes", "-infile", pcm);
                var words = TimedWords(await heard).Where(w => !w.Word.StartsWith('<') && !w.Word.StartsWith('[')).ToList();
                foreach (var hit in TimedWords(await wake))
                {
                    words.RemoveAll(w => (w.Start + w.End) / 2 is var mid && mid >= hit.Start && mid <= hit.End);
                    words.Add(hit);
                }
                return Results.Json(new { text = string.Join(" ", words.OrderBy(w => w.Start).Select(w => w.Word.Split('(')[0])) });
            }
            finally
            {
                File.Delete(upload);
                File.Delete(pcm);
            }
        });
    }

    /// <summary>The words of pocketsphinx's "-time yes" lines: word, start, end, confidence.</summary>
    private static IEnumerable<(string Word, double Start, double End)> TimedWords(string? output)
    {
        foreach (var line in (output ?? "").Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 4 && double.TryParse(f[1], CultureInfo.InvariantCulture, out var start)
                && double.TryParse(f[2], CultureInfo.InvariantCulture, out var end))
                yield return (f[0], start, end);
        }
    }

    /// <summary>Runs the tool and returns what it printed, or null when it failed.</summary>
    private static async Task<string?> RunToolAsync(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        await errors;
        return process.ExitCode == 0 ? output : null;
    }
}
