/*
 * Writes a status snapshot as indented JSON and reads one back, with both directions sharing one
 * set of serializer options; text that fails to parse comes back as null instead of throwing.
 */
namespace ElleLix.Drills;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The plugin's outbound half of the exchange: a small status document the
/// site reads.
/// </summary>
public static class DrillStatus
{
    /// <summary>
    /// WhenWritingNull leaves out Weapon, Opponent, LastResult and Confidence when they are null,
    /// so readers must treat a missing key as null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(DrillStatusSnapshot snapshot) =>
        JsonSerializer.Serialize(snapshot, SerializerOptions);

    /// <summary>
    /// Null results from two cases: invalid JSON, and the JSON literal null. Keys absent from the
    /// text keep the property initializers, e.g. BotVariant stays "stock" and Edge stays "matched".
    /// </summary>
    public static DrillStatusSnapshot? Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<DrillStatusSnapshot>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            // A status file that is not valid JSON is treated as absent.
            return null;
        }
    }
}

/// <summary>
/// The active drill and its scoreboard. Field names are the wire format.
/// </summary>
public sealed class DrillStatusSnapshot
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    /// <summary>
    /// Non-nullable strings default to empty, so they are still written with an empty value when
    /// unset, unlike the nullable ones.
    /// </summary>
    [JsonPropertyName("drillId")]
    public string DrillId { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("place")]
    public string Place { get; init; } = "";

    [JsonPropertyName("map")]
    public string Map { get; init; } = "";

    [JsonPropertyName("weapon")]
    public string? Weapon { get; init; }

    [JsonPropertyName("botVariant")]
    public string BotVariant { get; init; } = "stock";

    [JsonPropertyName("edge")]
    public string Edge { get; init; } = "matched";

    [JsonPropertyName("opponent")]
    public string? Opponent { get; init; }

    [JsonPropertyName("reps")]
    public int Reps { get; init; }

    [JsonPropertyName("wins")]
    public int Wins { get; init; }

    [JsonPropertyName("losses")]
    public int Losses { get; init; }

    [JsonPropertyName("streak")]
    public int Streak { get; init; }

    [JsonPropertyName("lastResult")]
    public string? LastResult { get; init; }

    [JsonPropertyName("confidence")]
    public string? Confidence { get; init; }

    [JsonPropertyName("startedAt")]
    public long StartedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public long UpdatedAt { get; init; }

    [JsonPropertyName("number")]
    public int Number { get; init; }
}
