namespace ElleLix.Drills;

/// <summary>
/// Plans and evaluates the scripted opponent's peek. Each repetition is
/// planned from a deterministic seed of the drill id and repetition, so
/// the same inputs always give the same peek:
///
///   wait for the trigger delay → optional jiggles → drive to the hold
///   point → settle → engage.
/// </summary>
public static class PeekPlan
{
    /// <summary>
    /// Distance, in units, within which the opponent counts as arrived.
    /// </summary>
    private const double ArrivalUnits = 6;

    /// <summary>
    /// One jiggle: a short show out of cover, then a recover back into it.
    /// </summary>
    private const double JiggleShowSeconds = 0.18;

    private const double JiggleRecoverSeconds = 0.32;

    /// <summary>Lateral offset used by a wide peek.</summary>
    private const double WideOvershootUnits = 42;

    /// <summary>
    /// Plans repetition <paramref name="repetition" />'s peek for a drill
    /// and its opponent, without angle adaptation. A missing peek profile
    /// uses <see cref="PeekProfile.Fallback" />.
    /// </summary>
    public static PeekRep Plan(DrillEntry drill, DrillOpponent opponent, int repetition) =>
        Plan(drill, opponent, repetition, AngleAdaptation.None);

    /// <summary>
    /// As <see cref="Plan(DrillEntry, DrillOpponent, int)" />, with the
    /// trigger delay, hold depth, pre-aim error and re-peek chance scaled
    /// by <paramref name="adjustment" />.
    /// </summary>
    public static PeekRep Plan(DrillEntry drill, DrillOpponent opponent, int repetition, AngleAdjustment adjustment)
    {
        var peek = opponent.Peek ?? PeekProfile.Fallback;
        // The seed comes from the drill id and repetition only, so replanning the same repetition
        // gives an identical peek.
        var random = new DeterministicRandom(drill.Id, repetition);

        // The random draws happen in a fixed order: style first, then the trigger-delay terms,
        // then jiggle, then pre-aim sign. Reordering them changes every planned peek.
        var style = SampleStyle(peek, random);

        var reaction = opponent.ReactionTime;
        // Reaction is scaled by 0.6 to 2.0 and given up to 0.35 s of jitter. Example: reaction 0.4
        // gives at most 0.4 × 2.0 + 0.35 = 1.15 s before clamping to [0.1, 2.5].
        var triggerDelay = Math.Clamp(
            (reaction * (0.6 + (random.NextDouble() * 1.4)) + (random.NextDouble() * 0.35))
            * adjustment.TriggerDelayScale,
            0.1,
            2.5);
        // The plan's clamps are narrower than the file's validated ranges; a 512-unit hold depth
        // becomes 400 here.
        var holdDepth = Math.Clamp(peek.HoldDepthUnits * adjustment.HoldDepthScale, 16, 400);
        var approachSpeed = Math.Clamp(peek.ApproachSpeed, 40, 260);
        // The file gives settle time in milliseconds; it is converted to seconds here, so 200 ms
        // becomes 0.2 s.
        var settleSeconds = Math.Clamp(peek.SettleMs / 1000d, 0.05, 1d);
        var repeekChance = Math.Clamp(peek.RepeekChance + adjustment.RepeekBonus, 0, 1);
        // This draw is taken only for the jiggle style, so the draws after it differ by style for
        // the same seed.
        var jiggleCount = style == PeekStyle.Jiggle
            ? random.NextDouble() < repeekChance ? 2 : 1
            : 0;

        return new PeekRep
        {
            Style = style,
            TriggerDelaySeconds = triggerDelay,
            HoldDepthUnits = holdDepth,
            ApproachSpeed = approachSpeed,
            SettleSeconds = settleSeconds,
            PreAimErrorDegrees = Math.Clamp(peek.PreAimErrorDeg * adjustment.PreAimErrorScale, 0, 25),
            JiggleCount = jiggleCount,
            LateralUnits = style == PeekStyle.Wide ? WideOvershootUnits : 0,
            PreAimSign = random.NextDouble() < 0.5 ? -1 : 1
        };
    }

    private static PeekStyle SampleStyle(PeekProfile peek, DeterministicRandom random)
    {
        // Negative or missing weights count as zero. With the fallback mix of 0.5/0.3/0.2, a roll
        // below 0.5 is wide and below 0.8 is jiggle.
        var wide = Math.Max(0, peek.StyleMix?.Wide ?? 0);
        var jiggle = Math.Max(0, peek.StyleMix?.Jiggle ?? 0);
        var hold = Math.Max(0, peek.StyleMix?.Hold ?? 0);
        var total = wide + jiggle + hold;

        // With every weight zero no roll is drawn, so this path consumes one random value fewer
        // than the others.
        if (total <= 0)
        {
            return PeekStyle.Wide;
        }

        var roll = random.NextDouble() * total;

        if (roll < wide)
        {
            return PeekStyle.Wide;
        }

        if (roll < wide + jiggle)
        {
            return PeekStyle.Jiggle;
        }

        return PeekStyle.Hold;
    }

    /// <summary>
    /// Where the scripted opponent should be <paramref name="elapsedSeconds" />
    /// into the peek. A committed player shortens the trigger delay to at
    /// most a quarter second.
    /// </summary>
    public static PeekState Evaluate(
        PeekRep rep,
        PeekGeometry geometry,
        double elapsedSeconds,
        bool playerCommitted)
    {
        // Before the peek clock starts, the opponent is parked at the hold point with full pre-aim
        // error.
        if (elapsedSeconds < 0)
        {
            return new PeekState
            {
                Position = geometry.HoldPoint(rep.HoldDepthUnits),
                Engaged = false,
                Driving = true,
                AimErrorDegrees = rep.PreAimErrorDegrees * rep.PreAimSign
            };
        }

        // A hold peek skips the delay and the drive, and is engaged from time zero at the hold
        // point.
        if (rep.Style == PeekStyle.Hold)
        {
            return new PeekState
            {
                Position = geometry.HoldPoint(rep.HoldDepthUnits),
                Engaged = true,
                Driving = false,
                AimErrorDegrees = 0
            };
        }

        // Speed is floored at 1 to avoid division by zero. Example: 170 units at speed 170 is a 1
        // s drive.
        var driveSeconds = geometry.HoldDistance(rep.HoldDepthUnits, rep.LateralUnits) /
                           Math.Max(rep.ApproachSpeed, 1d);
        // Commitment can only shorten the delay; a planned delay under 0.25 s is kept as it is.
        var delay = playerCommitted
            ? Math.Min(rep.TriggerDelaySeconds, 0.25)
            : rep.TriggerDelaySeconds;

        if (elapsedSeconds < delay)
        {
            return new PeekState
            {
                Position = geometry.HoldPoint(rep.HoldDepthUnits),
                Engaged = false,
                Driving = true,
                AimErrorDegrees = rep.PreAimErrorDegrees * rep.PreAimSign
            };
        }

        var elapsed = elapsedSeconds - delay;

        if (rep.Style == PeekStyle.Jiggle && rep.JiggleCount > 0)
        {
            var full = JiggleShowSeconds + JiggleRecoverSeconds;
            var cycleTotal = full * rep.JiggleCount;

            if (elapsed < cycleTotal)
            {
                // Each cycle lasts 0.5 s: 0.18 s ramping out, then 0.32 s easing back in, and it
                // reaches only half of the full path.
                var jiggleT = elapsed % full;
                var offset = jiggleT < JiggleShowSeconds
                    ? jiggleT / JiggleShowSeconds
                    : 1d - ((jiggleT - JiggleShowSeconds) / JiggleRecoverSeconds);
                var eased = EaseInOut(Math.Clamp(offset, 0, 1));

                return new PeekState
                {
                    Position = geometry.Along(rep.HoldDepthUnits, rep.LateralUnits, Math.Clamp(eased, 0, 1) * 0.5),
                    Engaged = false,
                    Driving = true,
                    AimErrorDegrees = rep.PreAimErrorDegrees * rep.PreAimSign
                };
            }

            // The drive starts only after all jiggle cycles, so with two jiggles it begins a full
            // second after the delay.
            elapsed -= cycleTotal;
        }

        if (elapsed < driveSeconds)
        {
            // The 0.001 floor guards against a zero drive time, although that branch is only
            // reached while elapsed is below driveSeconds.
            var progress = EaseInOut(Math.Clamp(elapsed / Math.Max(driveSeconds, 0.001), 0, 1));

            return new PeekState
            {
                Position = geometry.Along(rep.HoldDepthUnits, rep.LateralUnits, progress),
                Engaged = false,
                Driving = true,
                AimErrorDegrees = rep.PreAimErrorDegrees * (1d - progress) * rep.PreAimSign
            };
        }

        // Settle keeps the opponent at the end point with no aim error, but not yet engaged.
        if (elapsed < driveSeconds + rep.SettleSeconds)
        {
            return new PeekState
            {
                Position = geometry.Along(rep.HoldDepthUnits, rep.LateralUnits, 1),
                Engaged = false,
                Driving = true,
                AimErrorDegrees = 0
            };
        }

        return new PeekState
        {
            Position = geometry.Along(rep.HoldDepthUnits, rep.LateralUnits, 1),
            Engaged = true,
            Driving = false,
            AimErrorDegrees = 0
        };
    }

    /// <summary>
    /// Smoothstep: 0 maps to 0, 1 to 1, and 0.5 to 0.5, with zero slope at both ends.
    /// </summary>
    private static double EaseInOut(double progress) => progress * progress * (3 - (2 * progress));

    /// <summary>
    /// Whether the player has moved more than
    /// <paramref name="thresholdUnits" /> from where the peek began.
    /// </summary>
    public static bool PlayerHasCommitted(
        double startX, double startY, double startZ,
        double nowX, double nowY, double nowZ,
        double thresholdUnits = 48d)
    {
        var dx = nowX - startX;
        var dy = nowY - startY;
        var dz = nowZ - startZ;

        // Squared distances are compared to avoid a square root. With the default of 48, a move of
        // exactly 48 units does not count.
        return (dx * dx) + (dy * dy) + (dz * dz) > thresholdUnits * thresholdUnits;
    }

    /// <summary>
    /// Whether (<paramref name="x" />, <paramref name="y" />) lies within
    /// <see cref="ArrivalUnits" /> of the peek's end point.
    /// </summary>
    public static bool ArrivedAtAnchor(PeekGeometry geometry, PeekRep rep, double x, double y)
    {
        // Only X and Y are compared, so a height difference never prevents arrival.
        var anchor = geometry.Along(rep.HoldDepthUnits, rep.LateralUnits, 1d);
        var dx = x - anchor.X;
        var dy = y - anchor.Y;

        return (dx * dx) + (dy * dy) <= ArrivalUnits * ArrivalUnits;
    }
}

/// <summary>One repetition's planned peek.</summary>
public sealed class PeekRep
{
    public PeekStyle Style { get; init; }

    /// <summary>Seconds before the peek opens.</summary>
    public double TriggerDelaySeconds { get; init; }

    public double HoldDepthUnits { get; init; }

    public double ApproachSpeed { get; init; }

    public double SettleSeconds { get; init; }

    /// <summary>
    /// Aim error held at the start of the peek and eased to zero on the
    /// way to the hold point.
    /// </summary>
    public double PreAimErrorDegrees { get; init; }

    public int JiggleCount { get; init; }

    public double LateralUnits { get; init; }

    /// <summary>-1 or 1: which way the pre-aim error leans.</summary>
    public int PreAimSign { get; init; } = 1;
}

/// <summary>One tick's verdict on where the scripted opponent should be.</summary>
public sealed class PeekState
{
    public PeekPoint Position { get; init; }

    /// <summary>True once the peek is complete and the opponent engages.</summary>
    public bool Engaged { get; init; }

    /// <summary>True while the opponent should be moving.</summary>
    public bool Driving { get; init; }

    /// <summary>Signed aim error, in degrees.</summary>
    public double AimErrorDegrees { get; init; }
}

/// <summary>A point in world space.</summary>
public readonly record struct PeekPoint(double X, double Y, double Z);
