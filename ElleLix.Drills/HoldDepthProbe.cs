namespace ElleLix.Drills;

/// <summary>
/// Pure policy for how deep a peek hold is placed.
/// </summary>
public static class HoldDepthProbe
{
    /// <summary>
    /// Depths at or below this are treated as no usable depth.
    /// </summary>
    public const float MinimumUsefulDepth = 2f;

    /// <summary>
    /// The depth to request: the plan's depth, never negative, capped at
    /// <paramref name="capUnits" /> unless the cap is negative.
    /// </summary>
    public static float Requested(double plannedDepthUnits, float capUnits)
    {
        // NaN or infinity becomes 0, so the cap comparison below never sees a non-finite value.
        var requested = double.IsFinite(plannedDepthUnits) ? (float)plannedDepthUnits : 0f;

        if (requested < 0f)
        {
            requested = 0f;
        }

        // A negative cap means no cap. Example: Requested(300, -1) returns 300, while
        // Requested(300, 128) returns 128.
        if (capUnits < 0f)
        {
            return requested;
        }

        // The result is never negative, because a negative request was already raised to zero.
        return MathF.Min(requested, capUnits);
    }

    /// <summary>
    /// Half of <paramref name="depthUnits" /> when it exceeds
    /// <see cref="MinimumUsefulDepth" />, otherwise zero.
    /// </summary>
    public static float AfterBurial(float depthUnits)
    {
        // Non-finite depths count as unusable. Example: 2 returns 0, and 10 returns 5.
        if (!float.IsFinite(depthUnits) || depthUnits <= MinimumUsefulDepth)
        {
            return 0f;
        }

        return depthUnits / 2f;
    }

    /// <summary>
    /// Only strictly positive depths allow a retreat, so the 0 that AfterBurial returns does not.
    /// </summary>
    public static bool CanRetreat(float depthUnits) => depthUnits > 0f;
}
