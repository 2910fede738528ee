using System.Text.Json.Serialization;

namespace ElleLix.Drills;

/// One finished session. The shape is the same for every drill.
public sealed class DrillSessionResult
{
    [JsonPropertyName("drillId")]
    public string DrillId { get; init; } = "";

    [JsonPropertyName("map")]
    public string Map { get; init; } = "";

    /// <summary>
    /// Each property carries an explicit name, so the stored keys hold even if the naming policy
    /// changes.
    /// </summary>
    [JsonPropertyName("wins")]
    public int Wins { get; init; }

    [JsonPropertyName("losses")]
    public int Losses { get; init; }

    /// The bot profile this session ran.
    [JsonPropertyName("botVariant")]
    public string BotVariant { get; init; } = "stock";

    [JsonPropertyName("startedAt")]
    public long StartedAt { get; init; }

    [JsonPropertyName("endedAt")]
    public long EndedAt { get; init; }
}
