using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ElleLix.Drills;

/// <summary>
/// A matched variant collection: the <see cref="Matched"/> bot plus four deterministic
/// contrasts, all derived from one skill profile.
/// </summary>
public sealed class BotVariantNames
{
    /// <summary>Matched-rating bot seeded from the measured reaction and aim profile.</summary>
    public required string Matched { get; init; }
    /// <summary>Faster reaction, tighter aim focus, slightly more aggressive than matched.</summary>
    public required string Twitchy { get; init; }
    /// <summary>Slower reaction, looser aim focus, slightly more passive than matched.</summary>
    public required string Steady { get; init; }
    /// <summary>Weaker bot.</summary>
    public required string Easier { get; init; }
    /// <summary>Stronger bot.</summary>
    public required string Harder { get; init; }

    /// <summary>Matched, twitchy, steady — the deterministic rotation order.</summary>
    public IReadOnlyList<string> MatchedRotation => [Matched, Twitchy, Steady];

    /// <summary>Variant for an opposition edge: easier/harder, otherwise matched rotation.</summary>
    public string ForEdge(string edge, int rotation) => edge switch
    {
        "easier" => Easier,
        "harder" => Harder,
        _ => MatchedRotation[((rotation % 3) + 3) % 3]
    };
}

/// <summary>
/// Generated bot-profile text plus the variant names assigned to each drill and skill band.
/// </summary>
public sealed class BotProfileSet
{
    /// <summary>
    /// Null when Build received no skill profile, so For then returns null for unmapped drills.
    /// </summary>
    public BotVariantNames? Fallback { get; init; }

    /// <summary>
    /// Empty text means no templates were generated, even though ByDrill and ByBand may still hold
    /// entries.
    /// </summary>
    public bool IsEmpty => Text.Length == 0;

    /// <summary>Variants for a drill, or the career fallback when the drill has none.</summary>
    public BotVariantNames? For(string drillId)
        => ByDrill.TryGetValue(drillId, out var names) ? names : Fallback;

    /// <summary>Variants for a skill-ladder band, or null when the band has none.</summary>
    public BotVariantNames? ForBand(string bandId)
        => ByBand.TryGetValue(bandId, out var names) ? names : null;

    public string Text { get; init; } = "";

    public IReadOnlyDictionary<string, BotVariantNames> ByDrill { get; init; }
        = new Dictionary<string, BotVariantNames>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, BotVariantNames> ByBand { get; init; }
        = new Dictionary<string, BotVariantNames>(StringComparer.Ordinal);
}

/// <summary>
/// Bot profiles generated from the player's calibration measurements and fixed opponent recipes.
/// Three tiers:
///
/// • Career bots: the player's measured reaction/focus profile, with fixed contrasts. The
///   generated text also writes the base defaults (difficulty, attributes).
/// • Drill bots: one set per distinct drill opponent recipe.
/// • Band bots: one set per skill-ladder band.
///
/// Each set holds five variants (matched, twitchy, steady, easier, harder). Each name is
/// consumed by exactly one Template definition.
/// </summary>
public static class BotProfileDb
{
    /// <summary>Career-level bot names.</summary>
    public static readonly BotVariantNames CareerBots = new()
    {
        Matched = MatchedBotName,
        Twitchy = TwitchyBotName,
        Steady = SteadyBotName,
        Easier = EasierBotName,
        Harder = HarderBotName
    };
    /// <summary>Career-level matched, twitchy, steady rotation.</summary>
    public static readonly IReadOnlyList<string> MatchedRotation = CareerBots.MatchedRotation;
    /// <summary>Career-level matched name.</summary>
    public const string MatchedBotName = "FLMatched";
    /// <summary>Career contrast: faster reaction, tighter focus, slightly more aggressive.</summary>
    public const string TwitchyBotName = "FLTwitchy";
    /// <summary>Career contrast: slower reaction, looser focus, slightly more passive.</summary>
    public const string SteadyBotName = "FLSteady";
    /// <summary>Career contrast: weaker bot.</summary>
    public const string EasierBotName = "FLEasier";
    /// <summary>Career contrast: stronger bot.</summary>
    public const string HarderBotName = "FLHarder";
    /// <summary>Configured ceiling; the matched profile and reaction spread are the active tuning.</summary>
    private const string DifficultyFlags = "EXPERT";
    public static BotProfileSet Build(BotSkillProfile? profile, IReadOnlyList<DrillEntry> drills)
        => Build(profile, drills, System.Array.Empty<SkillLadderRung>());

    /// <summary>
    /// Full set. Template defaults reflect the player's measured skill when present; drills and
    /// bands get their own variant templates.
    /// </summary>
    public static BotProfileSet Build(BotSkillProfile? profile, IReadOnlyList<DrillEntry> drills,
        IReadOnlyList<SkillLadderRung> ladder)
    {
        var templates = new List<BotTemplate>();
        BotVariantNames? fallback = null;

        // Career bots and the fallback exist only when a measured profile is supplied; drills
        // alone never set a fallback.
        if (profile is not null)
        {
            fallback = CareerBots;
            AppendVariants(templates, CareerBots, profile, BaseAggression(profile.Skill),
                preference: null, reactionSpread: 0);
        }

        var byDrill = new Dictionary<string, BotVariantNames>(StringComparer.Ordinal);
        var byRecipe = new Dictionary<string, BotVariantNames>(StringComparer.Ordinal);
        foreach (var drill in drills)
        {
            if (drill.Opponent is null) continue;
            // Drills with identical recipes map to the same bot set, so the number of templates
            // grows with distinct recipes, not with drills.
            var signature = Signature(drill.Opponent);
            if (!byRecipe.TryGetValue(signature, out var names))
            {
                // Ordinals start at 1 and follow first-seen order in the drill list, so reordering
                // drills renames the generated bots.
                names = DrillBots(byRecipe.Count + 1);
                byRecipe[signature] = names;
                AppendVariants(templates, names, FromOpponent(drill.Opponent), drill.Opponent.Aggression,
                    WeaponPreference(drill.Opponent.Weapon), drill.Opponent.ReactionSpread);
            }
            // A repeated drill id overwrites its earlier mapping, but the earlier recipe's
            // templates stay in the text.
            byDrill[drill.Id] = names;
        }

        var byBand = new Dictionary<string, BotVariantNames>(StringComparer.Ordinal);
        foreach (var rung in ladder)
        {
            // The first rung of each band wins; later rungs with the same band id, rungs with an
            // empty id and rungs without an opponent add nothing.
            if (rung.Opponent is null || rung.BandId.Length == 0 || byBand.ContainsKey(rung.BandId))
                continue;
            var names = BandBots(rung.BandId);
            // A band whose names are already taken takes its ordinal after an underscore, which no
            // other name holds, so every Template stays unique.
            var taken = templates.Select(template => template.Name).ToHashSet(StringComparer.Ordinal);
            if (new[] { names.Matched, names.Twitchy, names.Steady, names.Easier, names.Harder }.Any(taken.Contains))
                names = BandBots(rung.BandId, "_" + (byBand.Count + 1));
            byBand[rung.BandId] = names;
            AppendVariants(templates, names, FromOpponent(rung.Opponent), rung.Opponent.Aggression,
                WeaponPreference(rung.Opponent.Weapon), rung.Opponent.ReactionSpread);
        }

        // With nothing to emit there is no Default block either, so the text stays empty for
        // IsEmpty to detect.
        if (templates.Count == 0)
            return new BotProfileSet { Text = "", Fallback = null, ByDrill = byDrill, ByBand = byBand };

        // Without a career profile, the first template, which is the first drill's matched bot or
        // else the first band's, supplies the Default block attributes and the calibration label.
        var baseline = profile ?? templates[0].Profile;
        var builder = new StringBuilder();
        builder.Append("// SelleRex Practice — bots matched to the player's own record.\n");
        builder.Append($"// Calibration: {Sanitize(baseline.CalibrationLabel)}\n");
        builder.Append("// Generated by the ElleLix plugin; edits are overwritten.\n");
        builder.Append('\n');
        builder.Append("Default\n");
        AppendAttributes(builder, baseline, BaseAggression(baseline.Skill), null);
        builder.Append("\tTeamwork = 75\n");
        builder.Append("\tCost = 0\n");
        builder.Append("\tSkin = 0\n");
        builder.Append("\tVoicePitch = 100\n");
        builder.Append($"\tDifficulty = {DifficultyFlags}\n");
        builder.Append("End\n\n");

        foreach (var template in templates)
            AppendBot(builder, template);

        return new BotProfileSet
        {
            Text = builder.ToString(),
            Fallback = fallback,
            ByDrill = byDrill,
            ByBand = byBand
        };
    }

    /// <summary>Unique bot names for one skill-ladder band's opposition — disjoint from drills.</summary>
    private static BotVariantNames BandBots(string bandId, string clash = "")
    {
        // Distinct band ids that reduce to the same letters and digits, or that share their first
        // 12 characters, reduce to the same token; Build tells them apart with the clash suffix.
        // The FLB prefix keeps band names apart from the FLD drill names.
        var alphanumeric = new string(bandId.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // An id with no letters or digits falls back to the fixed token BAND.
        if (alphanumeric.Length == 0) alphanumeric = "BAND";
        if (alphanumeric.Length > 12) alphanumeric = alphanumeric[..12];
        alphanumeric += clash;
        return new BotVariantNames
        {
            Matched = "FLB" + alphanumeric,
            Twitchy = "FLB" + alphanumeric + "F",
            Steady = "FLB" + alphanumeric + "S",
            Easier = "FLB" + alphanumeric + "E",
            Harder = "FLB" + alphanumeric + "H"
        };
    }

    /// <summary>Unique bot names for one drill recipe's opposition templates.</summary>
    private static BotVariantNames DrillBots(int ordinal) => new()
    {
        Matched = $"FLD{ordinal}",
        Twitchy = $"FLD{ordinal}F",
        Steady = $"FLD{ordinal}S",
        Easier = $"FLD{ordinal}E",
        Harder = $"FLD{ordinal}H"
    };

    private static BotSkillProfile FromOpponent(DrillOpponent opponent) => new()
    {
        Skill = opponent.Skill,
        ReactionTime = opponent.ReactionTime,
        AttackDelay = opponent.AttackDelay,
        AimFocusInitial = opponent.AimFocusInitial,
        AimFocusDecay = opponent.AimFocusDecay,
        CalibrationLabel = opponent.Label
    };

    /// <summary>
    /// Everything that defines one opponent recipe's identity, so drills that share the exact
    /// same recipe share one bot set while differently-tuned recipes never collide. The weapon
    /// preference is included so recipes with different weapons stay apart.
    /// </summary>
    private static string Signature(DrillOpponent opponent)
    {
        // The separator is not escaped, but every field is an invariant-culture number or a weapon
        // code limited to letters, digits and underscore, so no field can contain it.
        const char separator = '|';
        return string.Join(separator,
            F(opponent.Skill), F(opponent.ReactionTime), F(opponent.ReactionSpread), F(opponent.AttackDelay),
            F(opponent.AimFocusInitial), F(opponent.AimFocusDecay), F(opponent.Aggression),
            WeaponPreference(opponent.Weapon) ?? "none");
    }

    private static void AppendVariants(
        List<BotTemplate> templates,
        BotVariantNames names,
        BotSkillProfile profile,
        double aggression,
        string? preference,
        double reactionSpread)
    {
        // Five templates are always added, in the order matched, twitchy, steady, easier, harder;
        // the generated text follows this order.
        templates.Add(new BotTemplate(names.Matched, profile, aggression, preference));
        templates.Add(new BotTemplate(
            names.Twitchy,
            Faster(profile, reactionSpread),
            Clamp(aggression + 18, 30, 90),
            preference));
        templates.Add(new BotTemplate(
            names.Steady,
            Slower(profile, reactionSpread),
            Clamp(aggression - 15, 30, 90),
            preference));
        // For example, skill 60 with reaction 0.25 s becomes skill 48 and reaction 0.3375 s for
        // Easier, and skill 69 and reaction 0.1875 s for Harder.
        templates.Add(new BotTemplate(
            names.Easier,
            Scale(profile, 0.8, 1.35, 1.35),
            Clamp(aggression - 20, 30, 90),
            preference));
        templates.Add(new BotTemplate(
            names.Harder,
            Scale(profile, 1.15, 0.75, 0.75),
            Clamp(aggression + 12, 30, 90),
            preference));
    }

    private static BotSkillProfile Faster(BotSkillProfile profile, double spread)
    {
        // With no measured spread the contrast is purely proportional: reaction and attack delay
        // ×0.85 and aim focus ×1.18, with decay divided by the same factor.
        if (spread <= 0)
            return Scale(profile, 1, 0.85, 1.18);
        // With a spread, reaction moves by half of it and attack delay by a quarter. For example,
        // reaction 0.2 with spread 0.08 gives ratio 0.4 and reaction 0.16, and initial focus is
        // scaled by 1.2.
        var ratio = SpreadRatio(profile, spread);
        return new BotSkillProfile
        {
            Skill = profile.Skill,
            ReactionTime = Clamp(profile.ReactionTime - (spread / 2), 0.03, 1),
            AttackDelay = Clamp(profile.AttackDelay - (spread / 4), 0, 0.5),
            AimFocusInitial = Clamp(profile.AimFocusInitial * (1 + ratio * 0.5), 0.5, 25),
            AimFocusDecay = Clamp(profile.AimFocusDecay / (1 + ratio * 0.5), 0.2, 1.2),
            CalibrationLabel = profile.CalibrationLabel
        };
    }

    private static BotSkillProfile Slower(BotSkillProfile profile, double spread)
    {
        // Mirror of Faster with a smaller focus swing, 0.35 instead of 0.5 of the ratio.
        if (spread <= 0)
            return Scale(profile, 1, 1.18, 0.85);
        var ratio = SpreadRatio(profile, spread);
        return new BotSkillProfile
        {
            Skill = profile.Skill,
            ReactionTime = Clamp(profile.ReactionTime + (spread / 2), 0.03, 1),
            AttackDelay = Clamp(profile.AttackDelay + (spread / 4), 0, 0.5),
            AimFocusInitial = Clamp(profile.AimFocusInitial * (1 - ratio * 0.35), 0.5, 25),
            AimFocusDecay = Clamp(profile.AimFocusDecay * (1 + ratio * 0.35), 0.2, 1.2),
            CalibrationLabel = profile.CalibrationLabel
        };
    }

    private static double SpreadRatio(BotSkillProfile profile, double spread)
        => Clamp(spread / Math.Max(profile.ReactionTime, 0.05), 0, 1);

    private static BotSkillProfile Scale(
        BotSkillProfile profile,
        double skillFactor,
        double timeFactor,
        double focusFactor)
        => new()
        {
            Skill = Clamp(profile.Skill * skillFactor, 1, 100),
            ReactionTime = Clamp(profile.ReactionTime * timeFactor, 0.03, 1),
            AttackDelay = Clamp(profile.AttackDelay * timeFactor, 0, 0.5),
            AimFocusInitial = Clamp(profile.AimFocusInitial * focusFactor, 0.5, 25),
            AimFocusDecay = Clamp(profile.AimFocusDecay / focusFactor, 0.2, 1.2),
            CalibrationLabel = profile.CalibrationLabel
        };

    /// <summary>
    /// Skill 0 gives 38 and skill 100 gives 83, so the 90 cap is never reached from skill in
    /// 0..100.
    /// </summary>
    private static double BaseAggression(double skill) => Clamp(38 + skill * 0.45, 30, 90);

    private static double Clamp(double value, double minimum, double maximum)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : minimum;

    private readonly record struct BotTemplate(
        string Name,
        BotSkillProfile Profile,
        double Aggression,
        string? WeaponPreference);

    /// <summary>Weapon code as a conservative bot WeaponPreference code (null when unusable).</summary>
    private static string? WeaponPreference(string? weaponCode)
    {
        if (string.IsNullOrWhiteSpace(weaponCode)) return null;
        var code = weaponCode.Trim().ToLowerInvariant();
        if (code.StartsWith("weapon_", StringComparison.Ordinal))
            code = code["weapon_".Length..];
        // Anything that is empty after the prefix, longer than 24 characters or outside [a-z0-9_]
        // is dropped, so the WeaponPreference line is omitted.
        if (code.Length is > 24 or 0) return null;
        foreach (var ch in code)
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '_') return null;
        return code;
    }

    private static void AppendBot(StringBuilder builder, BotTemplate template)
    {
        // Each bot gets a Template named with a T suffix and then a bot line that inherits from
        // it; the names must therefore stay unique across all sets.
        builder.Append($"Template {template.Name}T\n");
        AppendAttributes(builder, template.Profile, template.Aggression, template.WeaponPreference);
        builder.Append("End\n\n");
        builder.Append($"{template.Name}T {template.Name}\n");
        builder.Append("End\n\n");
    }

    private static void AppendAttributes(
        StringBuilder builder,
        BotSkillProfile profile,
        double aggression,
        string? preference)
    {
        // Derived from skill alone, ignoring the variant factors: skill 60 gives an offset scale
        // of 0.35 and an interval of 0.55.
        var aimFocusOffsetScale = Clamp(0.62 - (profile.Skill * 0.0045), 0.12, 0.6);
        var aimFocusInterval = Clamp(0.85 - (profile.Skill * 0.005), 0.25, 0.85);
        // Skill and aggression are rounded to whole numbers; timings keep up to three decimals.
        builder.Append($"\tSkill = {F(Math.Round(profile.Skill))}\n");
        builder.Append($"\tReactionTime = {F(profile.ReactionTime)}\n");
        builder.Append($"\tAttackDelay = {F(profile.AttackDelay)}\n");
        builder.Append($"\tAggression = {F(Math.Round(aggression))}\n");
        builder.Append($"\tAimFocusInitial = {F(profile.AimFocusInitial)}\n");
        builder.Append($"\tAimFocusDecay = {F(profile.AimFocusDecay)}\n");
        builder.Append($"\tAimFocusOffsetScale = {F(aimFocusOffsetScale)}\n");
        builder.Append($"\tAimFocusInterval = {F(aimFocusInterval)}\n");
        if (preference is not null)
            builder.Append($"\tWeaponPreference = {preference}\n");
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as '.' whatever the machine locale, and the
    /// pattern drops trailing zeros, so 0.250 prints as 0.25.
    /// </summary>
    private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Sanitize(string label)
    {
        // Splitting on null separators breaks on all whitespace, including newlines, so the label
        // cannot escape the single comment line it is written into.
        var collapsed = string.Join(' ', label.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return collapsed.Length <= 160 ? collapsed : collapsed[..160];
    }
}
