namespace ElleLix.Drills;

public static class SpawnScatter
{
    private const double MinimumAlongUnits = 0;
    private const double MaximumAlongUnits = 160;
    private const double MaximumLateralUnits = 64;

    /// Whether an actor reported a height gap consistent with it resting on a surface.
    public static bool SettledOnSurface(double placedZ, double observedZ, double liftUnits)
    {
        // A lift of zero or less cannot be checked, so the actor counts as settled.
        if (liftUnits <= 0)
        {
            return true;
        }

        var gap = placedZ - observedZ;
        // Settled when it sits at least 40% of the lift below where it was placed, for example 4
        // of a lift of 10, or at least one unit above it.
        return gap >= liftUnits * 0.4 || gap <= -1.0;
    }
    public static SpawnOffset For(string drillId, int repetition, double centerUnits, double spreadUnits, double lateralSpreadUnits, int attempt = 0)
    {
        // The attempt number is part of the seed, so a retry gets a new offset that can still be
        // reproduced.
        var random = new DeterministicRandom($"{drillId}:spawn:{attempt}", repetition);
        var along = Math.Clamp(spreadUnits, 0, MaximumAlongUnits);
        var lateral = Math.Clamp(lateralSpreadUnits, 0, MaximumLateralUnits);
        // The along value is clamped to 0 to 160 whatever the center; lateral spans plus or minus
        // the clamped spread.
        return new SpawnOffset(
            Math.Clamp(centerUnits + (((random.NextDouble() * 2) - 1) * along), MinimumAlongUnits, MaximumAlongUnits),
            ((random.NextDouble() * 2 - 1) * lateral));
    }
}

/// Where a repetition's subject stands: a distance along the line and an offset across it.
public readonly record struct SpawnOffset(double AlongUnits, double LateralUnits);
