namespace ElleLix.Drills;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The drill exchange: the player's practice plan as written by the site.
///
/// Validation here keeps a stale or foreign file from running anything:
///
///   * <see cref="SupportedSchemaVersion" /> gates compatibility; a file the
///     plugin does not understand is rejected rather than half-executed.
///   * Every number is checked against a sane range before a drill may run.
///   * Loadout items must be plain weapon or item class names.
/// </summary>
public static class DrillCatalog
{
    /// <summary>The drill-file schema this build accepts.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Names are camel-cased to match the site's wire format; comments and trailing commas are
    /// tolerated so a hand-edited file still parses.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Parses and validates a drill file.
    ///
    /// Every malformed or out-of-range input is rejected with a
    /// <see cref="DrillCatalogException" /> naming what was wrong.
    /// </summary>
    public static DrillFile Parse(string json)
    {
        DrillFile? file;

        try
        {
            // A literal "null" document deserializes to null rather than throwing, which is caught
            // just below.
            file = JsonSerializer.Deserialize<DrillFile>(json, SerializerOptions);
        }
        catch (JsonException exception)
        {
            // Only JsonException is translated; the message keeps the serializer's location
            // details so the site can find the bad token.
            throw new DrillCatalogException($"Drill file is not valid JSON: {exception.Message}");
        }

        // Reached when the JSON text is the literal null.
        if (file is null)
        {
            throw new DrillCatalogException("Drill file is empty.");
        }

        // Checked before any drill is inspected, so a newer file with a different shape is
        // rejected whole instead of failing on its first unknown field.
        if (file.SchemaVersion != SupportedSchemaVersion)
        {
            throw new DrillCatalogException(
                $"Drill file schema {file.SchemaVersion} is not supported (expected {SupportedSchemaVersion}). " +
                "Update the plugin.");
        }

        // Ids are unique across the whole file, not per map, and compared case-sensitively: "A1"
        // and "a1" are distinct.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // An explicit null list or entry is rejected here too, rather than failing further on.
        foreach (var drillMap in file.Maps ?? throw new DrillCatalogException("Drill file is missing its maps."))
        {
            if (string.IsNullOrWhiteSpace(drillMap?.Map))
            {
                throw new DrillCatalogException("A drill map entry is missing its map name.");
            }

            foreach (var drill in drillMap.Drills ?? throw new DrillCatalogException($"The {drillMap.Map} entry is missing its drills."))
            {
                // Validation runs before the duplicate check, so a blank id is reported as missing
                // rather than as a duplicate.
                ValidateDrill(drillMap.Map, drill);

                if (!seen.Add(drill.Id))
                {
                    throw new DrillCatalogException($"Drill id '{drill.Id}' appears more than once in the file.");
                }
            }
        }

        // The profile is optional; when present its ranges must hold just like a drill opponent's.
        if (file.BotProfile is not null)
        {
            ValidateBotProfile(file.BotProfile);
        }

        return file;
    }

    private static void ValidateBotProfile(BotSkillProfile profile)
    {
        // NaN and infinities fail the range check, because comparisons against NaN are always
        // false and would otherwise slip through.
        static bool Outside(double value, double minimum, double maximum) =>
            !double.IsFinite(value) || value < minimum || value > maximum;

        // One message covers every field, so the error does not say which parameter was out of
        // range.
        if (Outside(profile.Skill, 1d, 100d) ||
            Outside(profile.ReactionTime, 0d, 2d) ||
            Outside(profile.AttackDelay, 0d, 1d) ||
            Outside(profile.AimFocusInitial, 0d, 30d) ||
            Outside(profile.AimFocusDecay, 0d, 2d))
        {
            throw new DrillCatalogException("The bot profile has out-of-range parameters.");
        }
    }

    /// <summary>
    /// The drills listed for a map (matched case-insensitively), in the
    /// order the file lists them; empty when the map has none.
    /// </summary>
    public static IReadOnlyList<DrillEntry> DrillsForMap(DrillFile file, string mapName)
    {
        foreach (var drillMap in file.Maps)
        {
            // Map names are matched ignoring case, while drill ids are not; only the first
            // matching entry is returned if a map is listed twice.
            if (string.Equals(drillMap.Map, mapName, StringComparison.OrdinalIgnoreCase))
            {
                // The list returned is the file's own, not a copy.
                return drillMap.Drills;
            }
        }

        // A map with no entry gets an empty list rather than null, so callers can iterate without
        // a check.
        return Array.Empty<DrillEntry>();
    }

    private static void ValidateDrill(string map, DrillEntry drill)
    {
        if (string.IsNullOrWhiteSpace(drill?.Id))
        {
            throw new DrillCatalogException($"A drill on {map} is missing its id.");
        }

        // Both actors need a three-element finite position and two finite angles; only the
        // attacker also needs a weapon.
        ValidateActor(map, drill.Id, "victim", drill.Victim, requireWeapon: false);
        ValidateActor(map, drill.Id, "attacker", drill.Attacker, requireWeapon: true);

        if (drill.Opponent is not null)
        {
            ValidateOpponent(map, drill.Id, drill.Opponent);
        }

        if (drill.Loadout is not null)
        {
            // Either side of a loadout may be absent; ValidateLoadout skips a null set.
            ValidateLoadout(map, drill.Id, drill.Loadout.Player);
            ValidateLoadout(map, drill.Id, drill.Loadout.Bot);
        }
    }

    private static void ValidateLoadout(string map, string id, LoadoutSet? set)
    {
        if (set is null)
        {
            return;
        }

        // Armor is a plain string and is not checked here; only the three weapon slots are.
        foreach (var item in new[] { set.Primary, set.Secondary, set.Knife })
        {
            // A null slot means the slot is empty and is allowed; an empty string is not, since it
            // fails the length check.
            if (item is not null && !IsSpawnableItem(item))
            {
                throw new DrillCatalogException($"Drill {id} on {map} has an invalid loadout item '{item}'.");
            }
        }
    }

    /// <summary>
    /// A weapon_ or item_ class name of at most 48 ASCII letters, digits
    /// and underscores.
    /// </summary>
    private static bool IsSpawnableItem(string item)
    {
        // Example: "weapon_ak47" (11 characters) passes; a 49-character name fails even with a
        // valid prefix.
        if (item.Length == 0 || item.Length > 48)
        {
            return false;
        }

        // The prefix is case-sensitive, so "Weapon_ak47" is rejected.
        if (!item.StartsWith("weapon_", StringComparison.Ordinal) &&
            !item.StartsWith("item_", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var character in item)
        {
            // Letters and digits are ASCII only, so non-ASCII letters that char.IsLetter would
            // accept are refused.
            if (!char.IsAsciiLetterOrDigit(character) && character != '_')
            {
                return false;
            }
        }

        return true;
    }

    private static void ValidateOpponent(string map, string id, DrillOpponent opponent)
    {
        static bool Outside(double value, double minimum, double maximum) =>
            !double.IsFinite(value) || value < minimum || value > maximum;

        // Every bound is inclusive, so 0 and 100 are both valid for aggression.
        if (Outside(opponent.Skill, 1d, 100d) ||
            Outside(opponent.ReactionTime, 0d, 2d) ||
            Outside(opponent.ReactionSpread, 0d, 2d) ||
            Outside(opponent.AttackDelay, 0d, 1d) ||
            Outside(opponent.AimFocusInitial, 0d, 30d) ||
            Outside(opponent.AimFocusDecay, 0d, 2d) ||
            Outside(opponent.Aggression, 0d, 100d))
        {
            throw new DrillCatalogException($"Drill {id} on {map} has an out-of-range opponent.");
        }

        // A missing peek profile is valid; planning falls back to PeekProfile.Fallback.
        if (opponent.Peek is not null)
        {
            // The style mix is not range-checked here; planning clamps negative weights to zero.
            if (Outside(opponent.Peek.HoldDepthUnits, 0d, 512d) ||
                Outside(opponent.Peek.ApproachSpeed, 0d, 400d) ||
                Outside(opponent.Peek.SettleMs, 0d, 3000d) ||
                Outside(opponent.Peek.PreAimErrorDeg, 0d, 45d) ||
                Outside(opponent.Peek.RepeekChance, 0d, 1d))
            {
                throw new DrillCatalogException($"Drill {id} on {map} has an out-of-range peek profile.");
            }
        }
    }

    private static void ValidateActor(string map, string id, string role, DrillActor actor, bool requireWeapon)
    {
        var pos = actor?.Position;

        // A missing actor or array, a wrong length, or any coordinate beyond ±32768 or not finite
        // all fail. Example: [0, 0, 40000] is rejected.
        if (pos is null or not { Length: 3 } ||
            pos.Any(value => !double.IsFinite(value) || Math.Abs(value) > 32768d))
        {
            throw new DrillCatalogException($"Drill {id} on {map} has an invalid {role} position.");
        }

        var ang = actor!.Angles;

        // Angles only need to be finite; any pitch or yaw magnitude passes.
        if (ang is null or not { Length: 2 } ||
            !double.IsFinite(actor.Angles[0]) ||
            !double.IsFinite(actor.Angles[1]))
        {
            throw new DrillCatalogException($"Drill {id} on {map} has invalid {role} angles.");
        }

        // The attacker weapon only needs the "weapon_" prefix; unlike loadout items, its length
        // and characters are not checked.
        if (requireWeapon &&
            (string.IsNullOrWhiteSpace(actor.Weapon) ||
             !actor.Weapon.StartsWith("weapon_", StringComparison.Ordinal)))
        {
            throw new DrillCatalogException($"Drill {id} on {map} has an invalid attacker weapon.");
        }
    }
}

/// <summary>Raised when the drill file cannot be trusted.</summary>
public sealed class DrillCatalogException(string message) : Exception(message);

/// <summary>
/// The on-disk contract: one file, written by the site and read by the
/// plugin. Field names are the wire format.
/// </summary>
public sealed class DrillFile
{
    /// <summary>
    /// A missing field stays 0 and then fails the version check, because 0 never equals the
    /// supported version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; init; } = "";

    [JsonPropertyName("playerSteamId")]
    public string PlayerSteamId { get; init; } = "";

    /// <summary>
    /// An absent "maps" field leaves an empty list, which parses as a file with no drills.
    /// </summary>
    [JsonPropertyName("maps")]
    public List<DrillMap> Maps { get; init; } = new();

    /// <summary>The site's skill ladder.</summary>
    [JsonPropertyName("ladder")]
    public List<SkillLadderRung> Ladder { get; init; } = new();

    /// <summary>
    /// The player's calibrated bot-skill profile from the site. May be
    /// absent.
    /// </summary>
    [JsonPropertyName("botProfile")]
    public BotSkillProfile? BotProfile { get; init; }
}

/// <summary>One rung of the skill ladder, sent by the site.</summary>
public sealed class SkillLadderRung
{
    [JsonPropertyName("bandId")]
    public string BandId { get; init; } = "";

    [JsonPropertyName("minRating")]
    public int MinRating { get; init; }

    /// <summary>
    /// Null marks a rung with no upper bound.
    /// </summary>
    [JsonPropertyName("maxRating")]
    public int? MaxRating { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("ratedPlayers")]
    public int RatedPlayers { get; init; }

    [JsonPropertyName("opponent")]
    public DrillOpponent? Opponent { get; init; }
}

/// <summary>The player's calibrated bot-skill profile.</summary>
public sealed class BotSkillProfile
{
    [JsonPropertyName("skill")]
    public double Skill { get; init; }

    [JsonPropertyName("reactionTime")]
    public double ReactionTime { get; init; }

    [JsonPropertyName("attackDelay")]
    public double AttackDelay { get; init; }

    [JsonPropertyName("aimFocusInitial")]
    public double AimFocusInitial { get; init; }

    [JsonPropertyName("aimFocusDecay")]
    public double AimFocusDecay { get; init; }

    [JsonPropertyName("calibrationLabel")]
    public string CalibrationLabel { get; init; } = "";
}

/// <summary>One map's drills, in file order.</summary>
public sealed class DrillMap
{
    [JsonPropertyName("map")]
    public string Map { get; init; } = "";

    [JsonPropertyName("drills")]
    public List<DrillEntry> Drills { get; init; } = new();
}

/// <summary>
/// One practice drill: the two actors' poses, the matchup stats, and the
/// optional opponent and loadout.
/// </summary>
public sealed class DrillEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("victim")]
    public DrillActor Victim { get; init; } = new();

    [JsonPropertyName("attacker")]
    public DrillActor Attacker { get; init; } = new();

    [JsonPropertyName("stats")]
    public DrillStats Stats { get; init; } = new();

    /// <summary>The opponent the round is played against; optional.</summary>
    [JsonPropertyName("opponent")]
    public DrillOpponent? Opponent { get; init; }

    /// <summary>The two combatants' kits for the round; optional.</summary>
    [JsonPropertyName("loadout")]
    public DrillLoadout? Loadout { get; init; }
}

/// <summary>One round's loadout, for the player and for the bot.</summary>
public sealed class DrillLoadout
{
    [JsonPropertyName("player")]
    public LoadoutSet? Player { get; init; }

    [JsonPropertyName("bot")]
    public LoadoutSet? Bot { get; init; }

    /// <summary>How the site chose the player set's primary.</summary>
    [JsonPropertyName("playerPrimarySource")]
    public string PlayerPrimarySource { get; init; } = "";
}

/// <summary>
/// A kit of weapon and item class names. Each weapon slot is optional: a
/// null slot is empty.
/// </summary>
public sealed class LoadoutSet
{
    [JsonPropertyName("primary")]
    public string? Primary { get; init; }

    [JsonPropertyName("secondary")]
    public string? Secondary { get; init; }

    [JsonPropertyName("knife")]
    public string? Knife { get; init; }

    [JsonPropertyName("armor")]
    public string Armor { get; init; } = "";

    [JsonPropertyName("defuser")]
    public bool Defuser { get; init; }
}

/// <summary>Peek-mechanics parameters for the scripted opponent.</summary>
public sealed class PeekProfile
{
    [JsonPropertyName("styleMix")]
    public PeekStyleMix? StyleMix { get; init; }

    [JsonPropertyName("holdDepthUnits")]
    public double HoldDepthUnits { get; init; }

    [JsonPropertyName("approachSpeed")]
    public double ApproachSpeed { get; init; }

    [JsonPropertyName("settleMs")]
    public double SettleMs { get; init; }

    [JsonPropertyName("preAimErrorDeg")]
    public double PreAimErrorDeg { get; init; }

    [JsonPropertyName("repeekChance")]
    public double RepeekChance { get; init; }

    /// <summary>Peek parameters used where the site sent none.</summary>
    public static readonly PeekProfile Fallback = new()
    {
        StyleMix = new PeekStyleMix { Wide = 0.5, Jiggle = 0.3, Hold = 0.2 },
        HoldDepthUnits = 110d,
        ApproachSpeed = 170d,
        SettleMs = 200d,
        PreAimErrorDeg = 3d,
        RepeekChance = 0.35
    };
}

/// <summary>Relative weights of the peek styles.</summary>
public sealed class PeekStyleMix
{
    [JsonPropertyName("wide")]
    public double Wide { get; init; }

    [JsonPropertyName("jiggle")]
    public double Jiggle { get; init; }

    [JsonPropertyName("hold")]
    public double Hold { get; init; }
}

/// <summary>The scripted opponent's skill and habits.</summary>
public sealed class DrillOpponent
{
    [JsonPropertyName("skill")]
    public double Skill { get; init; }

    [JsonPropertyName("reactionTime")]
    public double ReactionTime { get; init; }

    [JsonPropertyName("reactionSpread")]
    public double ReactionSpread { get; init; }

    [JsonPropertyName("attackDelay")]
    public double AttackDelay { get; init; }

    [JsonPropertyName("aimFocusInitial")]
    public double AimFocusInitial { get; init; }

    [JsonPropertyName("aimFocusDecay")]
    public double AimFocusDecay { get; init; }

    [JsonPropertyName("aggression")]
    public double Aggression { get; init; }

    /// <summary>Game weapon class name, e.g. "weapon_ak47".</summary>
    [JsonPropertyName("weapon")]
    public string? Weapon { get; init; }

    [JsonPropertyName("weaponAccuracy")]
    public double WeaponAccuracy { get; init; }

    [JsonPropertyName("headshotBias")]
    public double HeadshotBias { get; init; }

    [JsonPropertyName("side")]
    public string? Side { get; init; }

    [JsonPropertyName("confidence")]
    public string Confidence { get; init; } = "";

    [JsonPropertyName("matchesObserved")]
    public int MatchesObserved { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("peek")]
    public PeekProfile? Peek { get; init; }
}

/// <summary>One actor's pose: where they stand and where they look.</summary>
public sealed class DrillActor
{
    [JsonPropertyName("position")]
    public double[] Position { get; init; } = Array.Empty<double>();

    /// <summary>[pitch, yaw].</summary>
    [JsonPropertyName("angles")]
    public double[] Angles { get; init; } = Array.Empty<double>();

    /// <summary>A weapon_* class name; required for the attacker.</summary>
    [JsonPropertyName("weapon")]
    public string? Weapon { get; init; }

    [JsonPropertyName("weaponFallback")]
    public bool WeaponFallback { get; init; }
}

/// <summary>What the file records about the matchup.</summary>
public sealed class DrillStats
{
    [JsonPropertyName("recentDeaths")]
    public int RecentDeaths { get; init; }

    [JsonPropertyName("matchCount")]
    public int MatchCount { get; init; }

    [JsonPropertyName("matchesSampled")]
    public int MatchesSampled { get; init; }

    [JsonPropertyName("headshotRatePercent")]
    public int HeadshotRatePercent { get; init; }

    [JsonPropertyName("side")]
    public string? Side { get; init; }

    [JsonPropertyName("placeName")]
    public string PlaceName { get; init; } = "";
}
