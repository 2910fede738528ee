/*
 * Exercises the drill tooling through its static entry points, using small inputs built in memory.
 * Catalog cases derive each bad file by text replacement on the shared constants. Profile cases
 * scan the generated text with Attribute. Peek cases sample one timeline at chosen seconds. The
 * remaining tests pin the boundary values of the adaptation, probe, scatter, plan, log and status
 * helpers. The only shared state is the constants and the Line geometry, so editing Drill or
 * DrillFile shifts every catalog case.
 */
using System.Globalization;
using System.Text.Json;
using ElleLix.Drills;

namespace ElleLix.Tests;

/// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// The rejection rows find fragments of this text and replace them, so each 'part' string must
    /// stay an exact substring of it.
    /// </summary>
    private const string Drill = """
        {"id":"a","victim":{"position":[0,0,0],"angles":[0,0]},"attacker":{"position":[100,0,0],"angles":[0,180],"weapon":"weapon_ak47"}}
        """;

    /// <summary>
    /// Wraps Drill in a schema-1 file with one map, so a replacement can reach both file-level and
    /// drill-level fields.
    /// </summary>
    private const string DrillFile = """{"schemaVersion":1,"maps":[{"map":"de_dust2","drills":[""" + Drill + "]}]}";

    [Fact]
    public void DrillCatalog_KeepsAMapsDrillsMatchingItsNameInAnyCase()
    {
        var file = DrillCatalog.Parse(DrillFile);
        // "DE_DUST2" still finds the drill filed under "de_dust2", and an unknown map yields an
        // empty sequence rather than an exception.
        Assert.Equal("a", DrillCatalog.DrillsForMap(file, "DE_DUST2").Single().Id);
        Assert.Empty(DrillCatalog.DrillsForMap(file, "de_nuke"));
    }

    /// <summary>
    /// Each row gives a fragment, its replacement, and text the exception message must contain.
    /// Replacing all of DrillFile with "null" gives the empty case, doubling Drill gives a
    /// duplicate id, and deleting "]}]}" leaves unparseable JSON.
    /// </summary>
    [Theory]
    [InlineData("]}]}", "", "is not valid JSON")]
    [InlineData(DrillFile, "null", "Drill file is empty.")]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":2", "schema 2 is not supported")]
    [InlineData("\"de_dust2\"", "\" \"", "missing its map name")]
    [InlineData("\"id\":\"a\"", "\"id\":\"\"", "missing its id")]
    [InlineData(Drill, Drill + "," + Drill, "'a' appears more than once")]
    [InlineData("[100,0,0]", "[100,0,40000]", "invalid attacker position")]
    [InlineData("\"angles\":[0,0]", "\"angles\":[0]", "invalid victim angles")]
    [InlineData("\"weapon_ak47\"", "\"ak47\"", "invalid attacker weapon")]
    [InlineData(",\"attacker\"", ",\"opponent\":{\"skill\":0},\"attacker\"", "out-of-range opponent")]
    [InlineData(",\"attacker\"", ",\"opponent\":{\"skill\":50,\"peek\":{\"repeekChance\":2}},\"attacker\"", "out-of-range peek")]
    [InlineData("\"schemaVersion\":1", "\"schemaVersion\":1,\"botProfile\":{\"skill\":50,\"reactionTime\":3}", "bot profile has out-of-range")]
    [InlineData(",\"attacker\"", ",\"loadout\":{\"bot\":{\"primary\":\"weapon_ak47;quit\"}},\"attacker\"", "invalid loadout item")]
    public void DrillCatalog_RejectsWhatCannotBeTrusted(string part, string replacement, string reason)
    {
        // Replace swaps every occurrence, so "\"angles\":[0,0]" hits only the victim, because the
        // other side's angles are [0,180].
        var json = DrillFile.Replace(part, replacement);
        Assert.Contains(reason, Assert.Throws<DrillCatalogException>(() => DrillCatalog.Parse(json)).Message);
    }

    /// <summary>
    /// Every stat is fixed except the weapon, so two calls with one weapon describe the same bot
    /// recipe.
    /// </summary>
    private static DrillEntry Opposed(string id, string weapon) => new()
    {
        Id = id,
        Opponent = new DrillOpponent { Skill = 60, ReactionTime = 0.25, AimFocusInitial = 2, AimFocusDecay = 0.7, Aggression = 50, Weapon = weapon },
    };

    /// <summary>
    /// Jumps to the "Template {bot}T" header, then to the first tab-indented "name = " after it. It
    /// skips the name plus four characters (tab, space, equals, space) and parses up to the newline
    /// with the invariant culture.
    /// </summary>
    private static double Attribute(string text, string bot, string name)
    {
        var template = text[text.IndexOf($"Template {bot}T\n", StringComparison.Ordinal)..];
        var line = template[(template.IndexOf($"\t{name} = ", StringComparison.Ordinal) + name.Length + 4)..];
        return double.Parse(line[..line.IndexOf('\n')], CultureInfo.InvariantCulture);
    }

    [Fact]
    public void BotProfileDb_WithNothingToBuildGivesEmptyText()
    {
        // With no career profile and no opponent there is nothing to write, and For returns null
        // for the id.
        var profiles = BotProfileDb.Build(null, [new DrillEntry { Id = "a" }]);
        Assert.True(profiles.IsEmpty);
        Assert.Null(profiles.For("a"));
    }

    [Fact]
    public void BotProfileDb_DrillsWithOneRecipeShareOneSet()
    {
        // Drills a and b share weapon_ak47 and so get the same set object, while c gets the next
        // name, FLD2. The single FLD1 template shows a shared recipe is written once, and "awp"
        // shows the weapon_ prefix dropped.
        var profiles = BotProfileDb.Build(null, [Opposed("a", "weapon_ak47"), Opposed("b", "weapon_ak47"), Opposed("c", "weapon_awp")]);
        Assert.Same(profiles.For("a"), profiles.For("b"));
        Assert.Equal("FLD2", profiles.For("c")!.Matched);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(profiles.Text, "Template FLD1T\n"));
        Assert.Contains("\tWeaponPreference = awp\n", profiles.Text);
    }

    [Fact]
    public void BotProfileDb_EachBandWithAnOpponentGetsItsFirstRungsSet()
    {
        var opponent = Opposed("x", "weapon_ak47").Opponent;
        // Only the first rung per band counts: the skill-99 rung for "20-25k" is ignored, the
        // blank band is skipped, and "30k" has no opponent.
        var profiles = BotProfileDb.Build(null, [], [
            new SkillLadderRung { BandId = "20-25k", Opponent = opponent },
            new SkillLadderRung { BandId = "20-25k", Opponent = new DrillOpponent { Skill = 99 } },
            new SkillLadderRung { BandId = "", Opponent = opponent },
            new SkillLadderRung { BandId = "30k" },
        ]);
        // Traced: "20-25k" becomes FLB2025K, and the harder variant appends H.
        Assert.Equal("FLB2025KH", profiles.ForBand("20-25k")!.Harder);
        Assert.Null(profiles.ForBand("30k"));
        // Skill 60 comes from the first rung's opponent, not the second's 99.
        Assert.Equal(60, Attribute(profiles.Text, "FLB2025K", "Skill"));
        Assert.Null(profiles.Fallback);
    }

    [Fact]
    public void BotProfileDb_VariantsContrastWithTheMatchedBot()
    {
        var career = new BotSkillProfile { Skill = 60, ReactionTime = 0.25, AttackDelay = 0.1, AimFocusInitial = 2, AimFocusDecay = 0.7 };
        var text = BotProfileDb.Build(career, []).Text;
        double Of(string bot, string name) => Attribute(text, bot, name);
        Assert.True(Of("FLTwitchy", "ReactionTime") < Of("FLMatched", "ReactionTime"));
        Assert.True(Of("FLSteady", "ReactionTime") > Of("FLMatched", "ReactionTime"));
        Assert.True(Of("FLTwitchy", "Aggression") > Of("FLSteady", "Aggression"));
        // From a career skill of 60, the easier bot is pinned at 48 and the harder at 69.
        Assert.Equal(48, Of("FLEasier", "Skill"));
        Assert.Equal(69, Of("FLHarder", "Skill"));
        // The edge name and number pick a bot name: "matched" with -1 gives FLSteady, not
        // FLMatched.
        Assert.Equal("FLEasier", BotProfileDb.CareerBots.ForEdge("easier", 0));
        Assert.Equal("FLSteady", BotProfileDb.CareerBots.ForEdge("matched", -1));
    }

    [Fact]
    public void PeekPlan_TheSameDrillAndRepAlwaysPlanTheSamePeek()
    {
        var drill = Opposed("a", "weapon_ak47");
        // Two plans for rep 3 match, while rep 4 changes the delay. A plan therefore depends on
        // the drill and the rep, not on the call.
        var first = PeekPlan.Plan(drill, drill.Opponent!, 3);
        var again = PeekPlan.Plan(drill, drill.Opponent!, 3);
        var other = PeekPlan.Plan(drill, drill.Opponent!, 4);
        Assert.Equal((first.Style, first.TriggerDelaySeconds, first.PreAimSign), (again.Style, again.TriggerDelaySeconds, again.PreAimSign));
        Assert.NotEqual(first.TriggerDelaySeconds, other.TriggerDelaySeconds);
    }

    /// <summary>
    /// With Rep's hold depth of 100, the sampled X reads 100 while the bot waits and 0 once its
    /// drive ends.
    /// </summary>
    private static readonly PeekGeometry Line = new(0, 0, 0, -1000, 0);

    /// <summary>
    /// Timeline: wait 1 s, then drive 100 units at 100 units/s, then settle 0.5 s, starting with 4
    /// degrees of pre-aim error.
    /// </summary>
    private static PeekRep Rep(PeekStyle style, int jiggles = 0) => new()
    {
        Style = style, TriggerDelaySeconds = 1, HoldDepthUnits = 100, ApproachSpeed = 100, SettleSeconds = 0.5,
        PreAimErrorDegrees = 4, JiggleCount = jiggles,
    };

    [Fact]
    public void PeekPlan_WaitsDrivesSettlesThenEngages()
    {
        var rep = Rep(PeekStyle.Wide);
        PeekState At(double seconds) => PeekPlan.Evaluate(rep, Line, seconds, playerCommitted: false);
        // At 0.5 s the 1 s delay is still running, so X is 100 with the full error of 4. At 1.5 s,
        // half a second of driving at 100 units/s gives X 50 and an error of 2. At 2.2 s the bot
        // is inside the settle that ends at 2.5 s, so Driving is still true and Engaged false. By
        // 2.6 s it is engaged.
        Assert.Equal((100d, false, 4d), (At(0.5).Position.X, At(0.5).Engaged, At(0.5).AimErrorDegrees));
        Assert.Equal((50d, true, 2d), (At(1.5).Position.X, At(1.5).Driving, At(1.5).AimErrorDegrees));
        Assert.Equal((0d, false, true), (At(2.2).Position.X, At(2.2).Engaged, At(2.2).Driving));
        Assert.Equal((0d, true, false), (At(2.6).Position.X, At(2.6).Engaged, At(2.6).Driving));
    }

    [Fact]
    public void PeekPlan_AJiggleShowsHalfThePathBeforeTheDrive()
    {
        var rep = Rep(PeekStyle.Jiggle, jiggles: 1);
        // One jiggle: X is 50 at 1.18 s, back to 100 at 1.5 s, and 50 again at 2 s. The last
        // argument compares to six decimal places.
        Assert.Equal(50d, PeekPlan.Evaluate(rep, Line, 1.18, false).Position.X, 6);
        Assert.Equal(100d, PeekPlan.Evaluate(rep, Line, 1.5, false).Position.X, 6);
        Assert.Equal(50d, PeekPlan.Evaluate(rep, Line, 2, false).Position.X, 6);
    }

    [Fact]
    public void PeekPlan_AHoldIsEngagedAtOnceAndACommittedPlayerShortensTheDelay()
    {
        Assert.True(PeekPlan.Evaluate(Rep(PeekStyle.Hold), Line, 0, false).Engaged);
        // A committed player moves the bot off X 100 by 0.5 s, before the 1 s delay would expire.
        Assert.True(PeekPlan.Evaluate(Rep(PeekStyle.Wide), Line, 0.5, playerCommitted: true).Position.X < 100);
        // The only change between these calls is the fifth argument going from 0 to 1, and that
        // flips the result.
        Assert.False(PeekPlan.PlayerHasCommitted(0, 0, 0, 48, 0, 0));
        Assert.True(PeekPlan.PlayerHasCommitted(0, 0, 0, 48, 1, 0));
    }

    [Fact]
    public void AngleAdaptation_PressureRampsCapsAndCancels()
    {
        // One win gives 1/3, and five wins cap at 1. Three losses give -1, and five wins against
        // one loss give 0.
        Assert.Equal(1d / 3, AngleAdaptation.Pressure(1, 0), 6);
        Assert.Equal(1d, AngleAdaptation.Pressure(5, 0));
        Assert.Equal(-1d, AngleAdaptation.Pressure(0, 3));
        Assert.Equal(0d, AngleAdaptation.Pressure(5, 1));
        Assert.Equal(AngleAdaptation.None, AngleAdaptation.For(0, 0));
    }

    [Fact]
    public void AngleAdaptation_WinsTightenAndLossesEaseWithinBounds()
    {
        var tight = AngleAdaptation.For(3, 0);
        // The tuple compares doubles exactly, so three wins must produce exactly 0.55, 1.27, 0.775
        // and 0.1125. Three losses must produce 1.2, 0.88, 1.1 and no repeek bonus.
        Assert.Equal((0.55, 1.27, 0.775, 0.1125), (tight.PreAimErrorScale, tight.HoldDepthScale, tight.TriggerDelayScale, tight.RepeekBonus));
        var loose = AngleAdaptation.For(0, 3);
        Assert.Equal((1.2, 0.88, 1.1, 0d), (loose.PreAimErrorScale, loose.HoldDepthScale, loose.TriggerDelayScale, loose.RepeekBonus));
    }

    [Theory]
    [InlineData(1, 0, "They are starting to expect you.")]
    [InlineData(2, 0, "They have your number — holding it properly now.")]
    [InlineData(0, 1, "They are getting comfortable.")]
    [InlineData(0, 2, "They are over-committing — punish it.")]
    [InlineData(0, 0, null)]
    public void AngleAdaptation_DescribesThePressure(int wins, int losses, string? line) =>
        Assert.Equal(line, AngleAdaptation.Describe(wins, losses));

    [Fact]
    public void HoldDepthProbe_CapsTheRequestAndHalvesABuriedDepthUntilItIsUseless()
    {
        // A non-negative cap wins (300 becomes 128), while -1 leaves 300 uncapped. Negative or NaN
        // input becomes 0. Burial halves 10 to 5 but turns 2 into 0, and at 0 no retreat is
        // possible.
        Assert.Equal(128f, HoldDepthProbe.Requested(300, 128));
        Assert.Equal(300f, HoldDepthProbe.Requested(300, -1));
        Assert.Equal(0f, HoldDepthProbe.Requested(-5, 128));
        Assert.Equal(0f, HoldDepthProbe.Requested(double.NaN, 128));
        Assert.Equal(5f, HoldDepthProbe.AfterBurial(10));
        Assert.Equal(0f, HoldDepthProbe.AfterBurial(2));
        Assert.False(HoldDepthProbe.CanRetreat(HoldDepthProbe.AfterBurial(2)));
    }

    /// <summary>
    /// Rows are placed, observed, lift, expected. A drop from 24 to 0 counts and a rise to 26
    /// counts, but a dip to 20 does not. With lift 0, an unchanged height counts.
    /// </summary>
    [Theory]
    [InlineData(24, 0, 24, true)]
    [InlineData(24, 20, 24, false)]
    [InlineData(24, 26, 24, true)]
    [InlineData(24, 24, 0, true)]
    public void SpawnScatter_SettledOnSurfaceWhenItDroppedOrRoseEnough(double placed, double observed, double lift, bool settled) =>
        Assert.Equal(settled, SpawnScatter.SettledOnSurface(placed, observed, lift));

    private const string Plan = """
        {"purpose":"cs2-practice-action-plan","game_id":"CS2","practice_only":true,"tick_hz":64,"duration_ms":500,"steps":[{"forward":1,"yaw_deg_s":90}]}
        """;

    /// <summary>
    /// The first row swaps a field for itself, keeping the untouched plan as the accepted baseline.
    /// Every other row breaks one bound and must be rejected.
    /// </summary>
    [Theory]
    [InlineData("\"tick_hz\":64", "\"tick_hz\":64", true)]
    [InlineData(Plan, "null", false)]
    [InlineData("\"practice_only\":true", "\"practice_only\":false", false)]
    [InlineData("\"CS2\"", "\"csgo\"", false)]
    [InlineData("action-plan", "action-plan ", false)]
    [InlineData("\"tick_hz\":64", "\"tick_hz\":129", false)]
    [InlineData("\"duration_ms\":500", "\"duration_ms\":99", false)]
    [InlineData("{\"forward\":1,\"yaw_deg_s\":90}", "", false)]
    [InlineData("\"yaw_deg_s\":90", "\"yaw_deg_s\":361", false)]
    [InlineData("\"forward\":1", "\"forward\":1.5", false)]
    public void HumanActionPlan_IsSafeOnlyWithinEveryBound(string part, string replacement, bool safe) =>
        Assert.Equal(safe, HumanActionPlan.IsSafe(JsonSerializer.Deserialize<HumanActionPlan>(Plan.Replace(part, replacement))));

    [Fact]
    public void ResultsLog_AppendStartsALedgerOnBlankTextAddsToAGoodOneAndRefusesABrokenOne()
    {
        static DrillSessionResult Entry(string id) => new() { DrillId = id, Wins = 1 };
        // Whitespace-only text starts a new ledger, and a second append keeps the order a then b.
        // Unparseable text throws rather than being overwritten.
        var one = ResultsLog.Append(" ", Entry("a"));
        Assert.Equal(["a", "b"], ResultsLog.Parse(ResultsLog.Append(one, Entry("b"))).Select(result => result.DrillId));
        Assert.Throws<JsonException>(() => ResultsLog.Append("{ broken", Entry("c")));
    }

    [Fact]
    public void DrillStatus_ReadsBackWhatItWroteAndAnUnreadableFileAsAbsent()
    {
        // No weapon property is written for this snapshot. Parse fills BotVariant with "stock" and
        // reads a broken file as null.
        var written = DrillStatus.Serialize(new DrillStatusSnapshot { Active = true, DrillId = "a", Wins = 2, Streak = -1 });
        Assert.DoesNotContain("\"weapon\"", written);
        var read = DrillStatus.Parse(written)!;
        Assert.Equal((true, "a", 2, -1, "stock"), (read.Active, read.DrillId, read.Wins, read.Streak, read.BotVariant));
        Assert.Null(DrillStatus.Parse("{ broken"));
    }
}
