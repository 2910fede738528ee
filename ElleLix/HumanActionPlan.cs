using System.Linq;
using System.Text.Json.Serialization;
namespace ElleLix;

/// <summary>
/// Bounded practice plan for a CS2 drill.
/// </summary>
public sealed class HumanActionPlan
{
    [JsonPropertyName("purpose")] public string Purpose { get; init; } = "";
    [JsonPropertyName("game_id")] public string GameId { get; init; } = "";
    [JsonPropertyName("practice_only")] public bool PracticeOnly { get; init; }
    [JsonPropertyName("tick_hz")] public int TickHz { get; init; }
    [JsonPropertyName("duration_ms")] public int DurationMs { get; init; }
    /// <summary>
    /// Defaults to empty, so a plan whose JSON omits steps fails the length check instead of
    /// throwing.
    /// </summary>
    [JsonPropertyName("steps")] public HumanActionStep[] Steps { get; init; } = System.Array.Empty<HumanActionStep>();
    /// <summary>
    /// Null, a false practice flag, any other game id or an inexact purpose string rejects the
    /// plan. Tick rate must fall in 30..128 Hz, duration in 100..5000 ms, and there must be 1..512
    /// steps, each present and passing its own check; a null steps list or step rejects it too.
    /// </summary>
    public static bool IsSafe(HumanActionPlan? plan) => plan is not null
        && plan.PracticeOnly
        && string.Equals(plan.GameId, "cs2", System.StringComparison.OrdinalIgnoreCase)
        && string.Equals(plan.Purpose, "cs2-practice-action-plan", System.StringComparison.Ordinal)
        && plan.TickHz >= 30 && plan.TickHz <= 128
        && plan.DurationMs >= 100 && plan.DurationMs <= 5_000
        && plan.Steps is not null && plan.Steps.Length > 0 && plan.Steps.Length <= 512
        && plan.Steps.All(static step => step is not null && step.IsSafe());
}
public sealed class HumanActionStep
{
    [JsonPropertyName("forward")] public float Forward { get; init; }
    [JsonPropertyName("side")] public float Side { get; init; }
    [JsonPropertyName("yaw_deg_s")] public float YawDegS { get; init; }
    [JsonPropertyName("pitch_deg_s")] public float PitchDegS { get; init; }
    [JsonPropertyName("fire")] public bool Fire { get; init; }
    [JsonPropertyName("duck")] public bool Duck { get; init; }
    /// <summary>
    /// NaN and infinities fail the finiteness checks before the range tests. Movement axes stay
    /// within -1..1, yaw within ±360 deg/s, pitch within ±90 deg/s; bounds are inclusive.
    /// </summary>
    public bool IsSafe() => float.IsFinite(Forward) && float.IsFinite(Side)
        && float.IsFinite(YawDegS) && float.IsFinite(PitchDegS)
        && Forward is >= -1f and <= 1f && Side is >= -1f and <= 1f
        && YawDegS is >= -360f and <= 360f && PitchDegS is >= -90f and <= 90f;
}
