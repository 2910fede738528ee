using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElleLix.Drills;

/// The ledger of finished sessions, kept as a JSON object holding a `results` array.
public static class ResultsLog
{
    /// The file stays indented rather than collapsed onto one line, so a player opening it
    /// by hand can read it.
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// Wrapping the list in an object keeps the file a JSON object with a `results` array.
    /// </summary>
    private sealed class ResultsFile
    {
        [JsonPropertyName("results")]
        public List<DrillSessionResult> Results { get; init; } = [];
    }

    public static string Serialize(IReadOnlyList<DrillSessionResult> results)
    {
        return JsonSerializer.Serialize(new ResultsFile { Results = [.. results] }, SerializerOptions);
    }

    public static IReadOnlyList<DrillSessionResult> Parse(string json)
    {
        try
        {
            // A literal null document yields an empty list rather than null.
            return JsonSerializer.Deserialize<ResultsFile>(json, SerializerOptions)?.Results ?? [];
        }
        catch (JsonException)
        {
            // An unreadable file reads as empty, so a later Append overwrites its contents with
            // only the new entry.
            return [];
        }
    }

    public static string Append(string existingJson, DrillSessionResult entry)
    {
        // Blank text is treated as an empty ledger without attempting to parse it.
        var results = string.IsNullOrWhiteSpace(existingJson)
            ? new List<DrillSessionResult>()
            : [.. Parse(existingJson)];
        results.Add(entry);
        return Serialize(results);
    }
}
