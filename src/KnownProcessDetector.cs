using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanvodex
{
    /// <summary>
    /// Checks running processes against a catalog of known software.
    /// Caches the last answer so the UI only re-renders when something
    /// changes, not on every poll.
    /// </summary>
    public class KnownProcessDetector
    {
        /// <summary>
        /// Lookups use the dictionary's own key comparer, so keys must be lower-case to match the
        /// lower-cased process names.
        /// </summary>
        private IReadOnlyDictionary<string, string> _catalog;

        public KnownProcessDetector(IReadOnlyDictionary<string, string> catalog)
        {
            _catalog = catalog;
        }

        /// <summary>Reloads what process names count as "known" at runtime,
        /// not just once at construction.</summary>
        public void UpdateCatalog(IReadOnlyDictionary<string, string> catalog) =>
            _catalog = catalog;

        /// <summary>Friendly name of the FIRST known process currently
        /// running, or null; prefer AllCurrentMatches for the UI.</summary>
        public string? CurrentMatch { get; private set; }

        /// <summary>Process name actually found running (lowercase, e.g.
        /// "winword") that matched CurrentMatch.</summary>
        public string? CurrentProcessName { get; private set; }

        /// <summary>Every DISTINCT known software name (friendly, not raw
        /// process name) currently running.</summary>
        public IReadOnlyList<string> AllCurrentMatches { get; private set; } = Array.Empty<string>();

        /// <returns>true only when the matched process name changed
        /// since the last call.</returns>
        public bool RefreshAndCheckChanged()
        {
            string? foundProcessName = null;
            string? foundMatch = null;
            var allMatches = new List<string>();
            // Every Process returned holds native resources, so each path through the loop
            // disposes it.
            foreach (var process in Process.GetProcesses())
            {
                string name;
                // ProcessName can throw when a process exits between the listing and the read;
                // such entries are skipped.
                try { name = process.ProcessName.ToLowerInvariant(); }
                catch { process.Dispose(); continue; }

                if (_catalog.TryGetValue(name, out var friendly))
                {
                    process.Dispose();

                    // CurrentMatch is whichever known process is listed first by GetProcesses, and
                    // that order is not fixed.
                    if (foundMatch == null)
                    {
                        foundProcessName = name;
                        foundMatch = friendly;
                    }
                    // Contains keeps the list distinct, so two processes with the same friendly
                    // name appear once.
                    if (!allMatches.Contains(friendly))
                        allMatches.Add(friendly);
                    continue;
                }
                process.Dispose();
            }

            // Only the first matched process name is compared, so a change limited to other
            // matches in AllCurrentMatches returns false.
            var changed = foundProcessName != CurrentProcessName;
            CurrentProcessName = foundProcessName;
            CurrentMatch = foundMatch;
            AllCurrentMatches = allMatches;
            return changed;
        }
    }
}
