using System.IO;
using System.Linq;
using System.Text.Json;

namespace Lanvodex
{
    /// <summary>
    /// Records the timing of every streamed TTS response to a timestamped JSON file in
    /// %APPDATA%\Lanvodex\debug\{user}\stream_timing\. One file per finished turn, so no
    /// append/flush lifecycle is needed.
    /// </summary>
    public static class StreamDiagnostics
    {
        private static string _appDataFolderName = "Lanvodex";
        public static void Configure(string appDataFolderName) => _appDataFolderName = appDataFolderName;
        private const int MaxFilesToKeep = 20;

        /// <summary>
        /// Recomputed on every access, so a change of user or folder name takes effect on the next
        /// Record.
        /// </summary>
        private static string Dir => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            _appDataFolderName, "debug", UserScope.CurrentUserId ?? "_no_user", "stream_timing");

        /// <summary>
        /// Writes one <c>{utc-stamp}.json</c> per finished turn and prunes the folder
        /// to the newest 20. Never throws into the turn it is describing.
        /// </summary>
        public static void Record(object entry)
        {
            // Any I/O or serialisation failure is swallowed so that diagnostics can never break a
            // spoken turn.
            try
            {
                Directory.CreateDirectory(Dir);
                // A fixed-width UTC stamp sorts the same by name as by time. Two records in the
                // same millisecond overwrite each other.
                var name = $"{System.DateTime.UtcNow:yyyyMMdd_HHmmssfff}.json";
                File.WriteAllText(
                    Path.Combine(Dir, name),
                    JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }));

                var files = Directory.GetFiles(Dir, "*.json");
                // Sorting names in descending order keeps the newest 20. A file that fails to
                // delete is skipped and pruning carries on with the rest.
                foreach (var old in files.OrderByDescending(f => f).Skip(MaxFilesToKeep))
                    try { File.Delete(old); } catch { }
            }
            catch { }
        }
    }
}
