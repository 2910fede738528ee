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
            // An unreadable file reads as empty here; Append refuses it instead, so its contents
            // are never overwritten.
            return [];
        }
    }

    public static string Append(string existingJson, DrillSessionResult entry)
    {
        // Blank text is treated as an empty ledger without attempting to parse it. Unreadable text
        // throws, so a partly written ledger is left for repair rather than replaced.
        var results = string.IsNullOrWhiteSpace(existingJson)
            ? new List<DrillSessionResult>()
            : [.. JsonSerializer.Deserialize<ResultsFile>(existingJson, SerializerOptions)?.Results ?? []];
        results.Add(entry);
        return Serialize(results);
    }
}
