using System.Text.RegularExpressions;
using ElleLix.Drills;

namespace ElleLix.Tests;

/// One test a job of the plugin, driven through the stand-in server's console lines.
public class JobTests
{
    [Fact]
    public void LoadDrillFile_KeepsTheMapsDrillsAndABadNewerFileLeavesNone()
    {
        using var game = new Game();
        Assert.Contains("2 drill(s) for de_dust2:", game.Run("!drills"));

        // The later write time is what makes this file the newer one; with schema 2 the reload is
        // expected to leave no drills instead of falling back to drills.json.
        var newer = game.Sellerex("drills", "newer.json");
        File.WriteAllText(newer, """{ "schemaVersion": 2 }""");
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddMinutes(1));
        Assert.Contains("No drills for de_dust2.", game.Run("!drills reload"));
        // Log disposes the host, so the logger factory writes out the queued rejection line before
        // the output is read.
        Assert.Contains("Drill file rejected: Drill file schema 2 is not supported", game.Log());
    }

    [Fact]
    public void MatchedBotProfiles_AreStagedAndFoughtOnlyAfterARestart()
    {
        using var game = new Game();
        // The generated profile already exists right after the plugin loaded, before any drill was
        // started.
        var staged = File.ReadAllText(game.Sellerex("botprofile.generated.db"));
        var pending = game.Run("team ct", "!drill 1");
        Assert.Contains("[server] bot_add_t\n", pending);
        Assert.Contains("restart the practice server once", pending);

        // The Host constructor copies botprofile.generated.db over csgo/botprofile.db, which the
        // next line checks; only after that are bots added by name.
        game.Restart();
        Assert.Equal(staged, File.ReadAllText(Path.Combine(game.Folder, "csgo", "botprofile.db")));
        Assert.Contains("[server] bot_add_t FLD1\n", game.Run("team ct", "!drill 1"));
        Assert.Contains("[server] bot_add_t FLTwitchy\n", game.Run("!drill 2"));
        Assert.Contains("[server] bot_add_t FLB20KS\n", game.Run("!drillband 20k", "!drill 1"));
    }

    [Fact]
    public void PracticeDefaults_RunOncePerMapAndLetTheNextRoundStartBeforeTheRepReset()
    {
        using var game = new Game();
        // The Host constructor's ChangeLevel already ran the plugin's map start, so the cfg's
        // commands are in the output before any line is run.
        Assert.Contains("[server] mp_round_restart_delay 1", game.Output);
        // The cfg sets mp_round_restart_delay to 1, so after "kill me" the three seconds of
        // waiting cover the restart timer, and StartRound revives the player on its team.
        var status = game.Run("team ct", "!drill 1", "wait 14", "kill me", "wait 3", "status");
        Assert.Contains("LOST — 0W / 1L", status);
        Assert.Contains("[status] Player CounterTerrorist alive at (-160 0 0)", status);
        Assert.Matches(@"\[status\] Bot1 Terrorist alive at \(70\d(\.\d)? 0 0\)", status);
        Assert.Single(Regex.Matches(game.Output, "exec sellerex_practice.cfg"));

        // The map start runs again on changelevel, so the cfg is executed a second time.
        game.Run("changelevel de_dust2");
        Assert.Equal(2, Regex.Matches(game.Output, "exec sellerex_practice.cfg").Count);
    }

    [Fact]
    public void AutoStart_StartsDrillOneAfterASpawnOnATeamOncePerArm()
    {
        using var game = new Game();
        // "team ct" fires a spawn event; 90 ticks after it nothing has started yet, and 13 ticks
        // more are enough, so the start falls between about 1.41 and 1.61 seconds after the spawn.
        Assert.DoesNotContain("Starting", game.Run("team ct", "wait 1.4"));
        var started = game.Run("wait 0.2");
        Assert.Contains("Starting your top angle.", started);
        Assert.Contains("Drill: Long doors", started);
        // The round restart after "kill me" spawns the player again, yet no drill starts, because
        // stopping used up this arm.
        Assert.DoesNotContain("Starting", game.Run("!stopdrill", "kill me", "wait 3"));

        Assert.Contains("Auto-start off", game.Run("!drillauto off"));
        // The changelevel's round start spawns the player on CT, so the only thing keeping the
        // drill from starting is auto-start being off.
        Assert.DoesNotContain("Starting", game.Run("changelevel de_dust2", "wait 2"));
    }

    [Fact]
    public void ListDrills_ShowsTheMapsDrillsTheOtherMapsAndTheHelp()
    {
        using var game = new Game();
        var list = game.Run("!drills");
        Assert.Contains("1. Long doors (50% HS) · vs weapon_ak47 bot (high)\n", list);
        Assert.Contains("2. Mid doors (20% HS)\n", list);
        Assert.Contains("… 1 more on de_mirage — switch with !drillmap de_mirage", list);
        Assert.Contains("Start: !drill <n>", list);
        // Typed at the console the command gets a null player, and the reply carries the prefix
        // that only Server.PrintToConsole adds.
        Assert.Contains("[console] [SelleRex] 2 drill(s) for de_dust2:", game.Run("css_drills"));
    }

    [Fact]
    public void ChangeMap_LoadsAMapOfTheDrillFileAndRefusesOthers()
    {
        using var game = new Game();
        Assert.Contains("No drills exist for 'de_nuke'.", game.Run("!drillmap de_nuke"));
        // The upper-case name is accepted and passed on in lower case.
        Assert.Contains("[server] changelevel de_mirage\n", game.Run("!drillmap DE_MIRAGE"));
        Assert.Contains("1 drill(s) for de_mirage:", game.Run("!drills"));

        var newer = game.Sellerex("drills", "newer.json");
        // Execute splits server commands on ';', so this map name would carry a second command if
        // handed to changelevel; the plugin is expected to refuse it and send no changelevel at
        // all.
        File.WriteAllText(newer, File.ReadAllText(game.Sellerex("drills", "drills.json")).Replace("de_dust2", "de_x;quit"));
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddMinutes(1));
        var refused = game.Run("!drills reload", "!drillmap de_x;quit");
        Assert.Contains("'de_x;quit' is not a map name that can be loaded.", refused);
        Assert.DoesNotContain("changelevel", refused);
    }

    [Fact]
    public void StartDrill_AddsTheBotPlacesAndEquipsBothThenGoes()
    {
        using var game = new Game();
        // Without a team the human is not playing, so the drill refuses to start.
        Assert.Contains("Join a team first", game.Run("!drill 1"));
        // 0.4 seconds is 26 ticks (25.6 rounded).
        var start = game.Run("team ct", "!drill 1", "wait 0.4");
        Assert.Contains("[server] bot_kick\n", start);
        Assert.Contains("[server] bot_add_t\n", start);
        Assert.Contains("Walk in when you're ready", start);

        var status = game.Run("status");
        Assert.Contains(
            "Player CounterTerrorist alive at (-160 0 0) view (0 0) items: weapon_knife weapon_usp_silencer item_assaultsuit weapon_m4a1",
            status);
        Assert.Contains("Bot1 Terrorist alive at (710 0 0)", status);
        Assert.Contains("items: weapon_knife weapon_glock item_assaultsuit weapon_ak47", status);
        // Moving the human forward to x = -100 and waiting 13 ticks is what brings the GO cue.
        Assert.Contains("GO!", game.Run("move -100 0 0", "wait 0.2"));
        Assert.Contains("Drill: Mid doors", game.Run("!next"));
    }

    [Fact]
    public void ScoreRep_CountsTheDeathWritesTheFilesAndReanchorsTheNextRep()
    {
        using var game = new Game();
        game.Run("team ct", "!drillsetback 0", "!drill 1", "wait 2");
        // The win is counted on the bot's death, yet the player stays where the move put them for
        // the next 90 ticks and is moved back only within the 13 after.
        Assert.Contains("WON — 1W / 0L", game.Run("kill bot", "move 50 50 0", "wait 1.4"));
        Assert.Equal([50f, 50f], game.Pose("Player")[..2]);
        game.Run("wait 0.2");
        Assert.Equal([0f, 0f], game.Pose("Player")[..2]);

        var status = DrillStatus.Parse(File.ReadAllText(game.Sellerex("status", "drill-status.json")))!;
        // One win from no score gives a streak of 1 and "win" as the last result.
        Assert.Equal((true, 1, 0, 1, "win"), (status.Active, status.Wins, status.Losses, status.Streak, status.LastResult));
        Assert.Contains("\"result\":\"kill\"", File.ReadAllText(game.Sellerex("human-brain", "outcome.json")));
        Assert.Contains("LOST — 1W / 1L", game.Run("kill me"));
        // A loss right after the win turns the streak to -1 rather than counting down to 0.
        Assert.Equal(-1, DrillStatus.Parse(File.ReadAllText(game.Sellerex("status", "drill-status.json")))!.Streak);
    }

    [Fact]
    public void PeekModel_DrivesTheBotFromItsHoldToTheAngleThenReleasesIt()
    {
        using var game = new Game();
        game.Run("team ct", "!drillsetback 0", "!drill 1", "wait 1");
        // Status prints positions with at most one decimal, so exact equality here holds for
        // positions that round to these values.
        Assert.Equal([710f, 0f], game.Pose("Bot1")[..2]);
        var released = game.Run("wait 5");
        Assert.Equal([600f, 42f], game.Pose("Bot1")[..2]);
        Assert.Contains("[server] bot_stop 0", released);
    }

    [Fact]
    public void ActionPlan_AFreshSafePlanDrivesTheBotsViewAndMovement()
    {
        using var game = new Game();
        game.Run("team ct", "!drillsetback 0", "!drill 1", "wait 0.5");
        Assert.Contains("\"scenario_id\":\"angle:d2-long\"", File.ReadAllText(game.Sellerex("human-brain", "world-state.json")));
        Assert.True(File.Exists(game.Sellerex("human-brain", "session-meta.json")));

        // The plan moves forward and pitches at 64 degrees a second for 1000 ms; after one more
        // second the pitch, index 3 of Pose, must lie between 15 and 30 and x between 600 and 650.
        game.WritePlan(1000, """{"forward":1,"pitch_deg_s":64}""");
        game.Run("wait 1");
        var bot = game.Pose("Bot1");
        Assert.InRange(bot[3], 15f, 30f);
        Assert.InRange(bot[0], 600f, 650f);
    }

    [Fact]
    public void PlacementCheck_ReplacesABuriedBotAtMostFiveTimesThenTellsThePlayer()
    {
        using var game = new Game();
        // Four seconds is 256 ticks, long enough for every retry; exactly five STUCK lines are
        // expected before the player is told.
        var placed = game.Run("team ct", "!drill 2", "wait 4");
        Assert.Equal(5, Regex.Matches(placed, "— STUCK").Count);
        Assert.Contains("(along 16, side 0, try 2)", placed);
        Assert.Contains("Every spot near this angle buries the bot.", placed);

        Assert.Contains("Placement diagnostics: off.", game.Run("!drilldebug off"));
        // With diagnostics off, a rep with the same buried spots prints no placement lines.
        Assert.DoesNotContain("placed at", game.Run("!drill 2", "wait 4"));
    }

    [Fact]
    public void HoldLeash_PutsAStrayingBotBackInHoldModeOnly()
    {
        using var game = new Game();
        game.Run("team ct", "!drillsetback 0", "!drill 1", "wait 0.5");
        game.WritePlan(3000, """{"forward":1}""");
        // The plan pushes the bot forward for 3000 ms, but in the default hold mode it ends back
        // on (600, 0) after six seconds.
        game.Run("wait 6");
        Assert.Equal([600f, 0f], game.Pose("Bot1")[..2]);

        // The bot's death schedules the round restart, which the cfg's one-second delay lets "wait
        // 2" reach, so the reactive rep starts before the next plan.
        Assert.Contains("Bot mode: reactive.", game.Run("!drillmode reactive", "kill bot", "wait 2"));
        game.WritePlan(3000, """{"forward":1}""");
        game.Run("wait 6");
        // In reactive mode the same plan takes the bot past x = 0 instead of back to its hold.
        Assert.True(game.Pose("Bot1")[0] < 0f);
    }

    [Fact]
    public void RepSettings_TakeValuesInRangeIgnoreOthersAndApplyToTheNextRep()
    {
        using var game = new Game();
        Assert.Contains("Bot placed 24 units", game.Run("!drillnudge 24"));
        // 500 is out of range and ignored, so the value stays 24.
        Assert.Contains("Bot placed 24 units", game.Run("!drillnudge 500"));
        Assert.Contains("±40u along the sightline and ±20u sideways", game.Run("!drillscatter 40"));
        Assert.Contains("Peek depth capped at 30 units", game.Run("!drillpeek 30"));
        Assert.Contains("You start on the spot you died", game.Run("!drillsetback 0"));

        Assert.Contains("Ready…", game.Run("team ct", "!drill 1", "wait 0.4"));
        // With these settings the next rep places the bot at (606, 0) and the player at (0, 0).
        Assert.Equal([606f, 0f], game.Pose("Bot1")[..2]);
        Assert.Equal([0f, 0f], game.Pose("Player")[..2]);
        // With scatter at 40 the sideways offset of the second try must be non-zero.
        Assert.Matches(@"side -?[1-9]\d*, try 2\)", game.Run("!drill 2", "wait 2"));
    }

    [Fact]
    public void OpponentSettings_ChangeTheNextRepsLoadoutDifficultyAndBot()
    {
        using var game = new Game();
        // 7 is out of range, so difficulty stays at 1.
        Assert.Contains("Bot difficulty: 1.", game.Run("!drillbot 1", "!drillbot 7"));
        Assert.Contains("That is not a weapon name", game.Run("!drillgun ak-47"));
        Assert.Contains("You rehearse with weapon_ak47", game.Run("!drillgun ak47"));
        var stock = game.Run("team ct", "!drill 1", "wait 0.4");
        Assert.Contains("[server] bot_difficulty 1\n", stock);
        Assert.Contains("[client Player] use weapon_ak47", stock);

        // Restarting puts the staged profile live, so the calibrated and band opponents below are
        // added by name.
        game.Restart();
        Assert.Contains("Calibrated opponent: harder", game.Run("!drilledge harder", "!drilledge wild"));
        Assert.Contains("[server] bot_add_t FLD1H\n", game.Run("team ct", "!drill 1"));
        Assert.Contains("No band by that name", game.Run("!drillband 99"));
        // The comma in "21,500" is accepted, and the value falls in the 20k-25k band.
        Assert.Contains("Fighting 20k-25k — 20k duelist.", game.Run("!drillband 21,500"));
        Assert.Contains("[server] bot_add_t FLB20KH\n", game.Run("!drill 1"));

        Assert.Contains("They are starting to expect you.", game.Run("wait 1", "kill bot"));
        Assert.Contains("plays every rep the same", game.Run("!drilladapt off"));
        // With adaptation off, a further bot death brings no stronger adaptation line.
        Assert.DoesNotContain("They have your number", game.Run("wait 3", "kill bot"));
    }

    [Fact]
    public void StopAndResults_AppendEachSessionOnceAndWriteStatusInactive()
    {
        using var game = new Game();
        game.Run("team ct", "!drill 1", "wait 0.5", "kill bot", "wait 2");
        // The changelevel after the stop runs the map start again, whose bot_kick shows in this
        // output.
        var stop = game.Run("!stopdrill", "changelevel de_dust2");
        Assert.Contains("Drill stopped. Score this session: 1W / 0L.", stop);
        Assert.Contains("[server] bot_kick\n", stop);
        Assert.False(DrillStatus.Parse(File.ReadAllText(game.Sellerex("status", "drill-status.json")))!.Active);

        game.Run("!drill 1", "wait 0.5", "kill me", "wait 2", "!drill 2");
        var ledger = game.Sellerex("results", "pending-results.json");
        var results = ResultsLog.Parse(File.ReadAllText(ledger));
        // Each session is appended once, in order: the stopped win, then the loss ended by
        // starting drill 2.
        Assert.Equal([("d2-long", 1, 0), ("d2-long", 0, 1)], results.Select(result => (result.DrillId, result.Wins, result.Losses)));

        // A partly written ledger is kept as it is, not replaced by the next session alone.
        var partial = File.ReadAllText(ledger)[..60];
        // Cut to its first 60 characters, the ledger is no longer whole.
        File.WriteAllText(ledger, partial);
        game.Run("wait 0.5", "kill bot", "!stopdrill");
        Assert.Equal(partial, File.ReadAllText(ledger));
        // Log stops the host so that the queued failure line is written out before the output is
        // read.
        Assert.Contains("results log write failed", game.Log());
    }
}
