using System.Text.Json.Nodes;

namespace Lanvodex;

/// <summary>
/// Restores bundled preferences the user's config is missing, by copying them from
/// a backup document.
/// </summary>
public static class ConfigHeal
{
    /// <summary>
    /// Copy any of <paramref name="knownNames"/> that <paramref name="currentJson"/> is
    /// missing (and whose value in <paramref name="backupJson"/> is non-null) into the
    /// current document. Returns the re-serialised JSON and the names actually added.
    ///
    /// If either document is not a JSON object, or cannot be parsed, the current JSON
    /// comes back unchanged with nothing reported added.
    /// </summary>
    public static (string Json, IReadOnlyList<string> Added) FillMissing(
        string currentJson,
        string backupJson,
        IEnumerable<string> knownNames)
    {
        var added = new List<string>();
        // A blank backup can supply nothing, so the parse is skipped and the current JSON is
        // returned untouched.
        if (string.IsNullOrWhiteSpace(backupJson))
            return (currentJson, added);

        try
        {
            // A current document that is valid JSON but not an object, such as an array or a
            // number, is returned as it came, with nothing added.
            if (JsonNode.Parse(currentJson) is not JsonObject current
                || JsonNode.Parse(backupJson) is not JsonObject backup)
                return (currentJson, added);

            foreach (var name in knownNames)
            {
                if (current.ContainsKey(name))
                    continue; // user already has it
                if (!backup.TryGetPropertyValue(name, out var value) || value is null)
                    continue;
                // The clone is needed because a JsonNode can belong to only one parent, and the
                // value is still attached to the backup object.
                current[name] = value.DeepClone();
                added.Add(name);
            }

            // When nothing was added, the original text is returned so its formatting is kept
            // rather than re-serialised.
            return added.Count == 0
                ? (currentJson, added)
                : (current.ToJsonString(), added);
        }
        catch
        {
            // A parse failure in either document lands here, so the caller never sees an
            // exception.
            return (currentJson, Array.Empty<string>());
        }
    }
}
