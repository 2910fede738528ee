namespace ElleLix.Drills;

/// <summary>
/// Pure adjustment rules for Expert angle duels: how much recent player results should
/// sharpen or relax the bot, and how large that pressure can get. Win and loss streak
/// counters in, bounded multipliers out.
///
/// Pressure is a single signed number: positive after player wins (the angle is adapting to
/// them, so the bot plays tighter), negative after player losses (the bot is playing above its
/// level, so it over-commits), zero when both or neither streak is active. Every scale is clamped
/// so adaptation can never produce instant reactions or impossible holds.
/// </summary>
public static class AngleAdaptation
{
    /// <summary>Streak length at which adaptation reaches its full bounded pressure.</summary>
    public const int FullResponseStreak = 3;
    /// <summary>Largest sharpening at full pressure (pre-aim error, hold depth, reaction reduction).</summary>
    public const double MaxTighten = 0.45;
    /// <summary>Largest easing at full pressure (bold hold depth, added re-aim tolerance).</summary>
    public const double MaxEase = 0.20;

    /// <summary>
    /// Signed pressure in [-1, 1]: positive adapts against player wins (sharper), negative against
    /// player losses (looser). Opposing active streaks cancel out; missing or zero streaks are
    /// neutral.
    /// </summary>
    public static double Pressure(int playerWinStreak, int playerLossStreak)
    {
        // Opposing active streaks cancel to neutral rather than netting against each other, so a
        // win streak of 5 with a loss streak of 1 still gives 0.
        if (playerWinStreak > 0 && playerLossStreak > 0) return 0d;
        // Linear ramp capped at 1: streaks of 1, 2 and 3 give about 0.333, 0.667 and 1, and any
        // longer streak stays at 1.
        if (playerWinStreak > 0) return Math.Min(1d, playerWinStreak / (double)FullResponseStreak);
        // Negative streak counters fall through every branch and are treated as neutral.
        if (playerLossStreak > 0) return -Math.Min(1d, playerLossStreak / (double)FullResponseStreak);
        return 0d;
    }

    /// <summary>
    /// Adjustment from the two streak counters. Both neutral leaves <c>For(0, 0)</c>
    /// equal to <see cref="AngleAdjustment.None"/>.
    /// </summary>
    public static AngleAdjustment For(int playerWinStreak, int playerLossStreak)
    {
        double pressure = Pressure(playerWinStreak, playerLossStreak);
        // Wins sharpen by up to MaxTighten and losses ease by up to MaxEase, so full loss pressure
        // gives an aggregate of -0.2 and full win pressure gives +0.45.
        double range = pressure >= 0d ? MaxTighten : MaxEase;
        double strength = Math.Abs(pressure) * range;
        // Restores the sign lost by Math.Abs, so aggregate keeps the sign of pressure.
        double aggregate = pressure >= 0d ? strength : -strength;
        // At full win pressure the scales are 0.55, 1.27 and 0.775 with a RepeekBonus of about
        // 0.1125; at full loss pressure they are 1.2, 0.88 and 1.1 with a RepeekBonus of 0. None
        // of these reach their clamp bounds, so the clamps only guard against later changes to the
        // constants.
        return new AngleAdjustment
        {
            Pressure = pressure,
            PreAimErrorScale = Math.Clamp(1d - aggregate, 0.5, 1.5),
            HoldDepthScale = Math.Clamp(1d + aggregate * 0.6, 0.8, 1.35),
            TriggerDelayScale = Math.Clamp(1d - aggregate * 0.5, 0.7, 1.2),
            RepeekBonus = Math.Max(0d, aggregate) * 0.25
        };
    }

    /// <summary>Exact no-adaptation adjustment.</summary>
    public static AngleAdjustment None => new()
    {
        Pressure = 0d, PreAimErrorScale = 1d, HoldDepthScale = 1d,
        TriggerDelayScale = 1d, RepeekBonus = 0d
    };

    /// <summary>Short player-facing reason, null when neutral.</summary>
    public static string? Describe(int playerWinStreak, int playerLossStreak)
    {
        double pressure = Pressure(playerWinStreak, playerLossStreak);
        // A single win or loss (magnitude about 0.333) takes the milder line; two or more (about
        // 0.667) pass the 0.6 threshold.
        if (pressure > 0.6d) return "They have your number — holding it properly now.";
        if (pressure > 0d) return "They are starting to expect you.";
        if (pressure < -0.6d) return "They are over-committing — punish it.";
        if (pressure < 0d) return "They are getting comfortable.";
        return null;
    }
}

/// <summary>
/// Bounded behaviour adjustments derived from recent results. Scales multiply timing sources
/// (pre-aim error, hold depth, trigger delay); RepeekBonus is an additive probability.
/// </summary>
public readonly record struct AngleAdjustment
{
    public double Pressure { get; init; }
    public double PreAimErrorScale { get; init; }
    public double HoldDepthScale { get; init; }
    public double TriggerDelayScale { get; init; }
    public double RepeekBonus { get; init; }

    /// <summary>
    /// Neutrality is judged on Pressure alone, and Pressure is exactly 0 only in the neutral cases
    /// that For also maps to unit scales.
    /// </summary>
    public bool IsNeutral => Pressure == 0d;
}
