using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using ElleLix.Drills;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace ElleLix;

public class ElleLixPlugin : BasePlugin
{
    // The bot must settle before a rep counts, so the session is played, not recorded.
    private const float RepResetDelaySeconds = 1.5f;

    // The bot is checked against this leash, and pulled back if the mover walked it off.
    private const float HoldCheckSeconds = 0.5f;
    private const float HoldLeashUnits = 160f;
    private const float MinHoldLeashUnits = 110f;
    private const float MaxHoldLeashUnits = 280f;

    // The player gets this long to set up before the kill can happen.
    private const float CountdownSeconds = 0.8f;

    // Spawned bots are not in the player list yet when the command returns.
    private const float BotSpawnPollSeconds = 0.3f;
    private const int BotSpawnMaxAttempts = 10;

    private const float AttackerSpawnNudgeUnits = 0f;

    // Before we give up on a position that buries the bot.
    private const int PlacementMaxAttempts = 5;

    // Enough delay for connect, client settings, and the first server tick before
    // the direct path spawns and launches an automatically chosen opponent.
    private const float AutoStartDelaySeconds = 1.5f;

    // Long enough for a forced placement to resolve, short enough to re-roll.
    private const float PlacementCheckSeconds = 0.6f;

    // Poll the player's position during pre-fight. Small enough that the bot is
    // released within one tick of arrival; large enough not to hammer the server.
    private const float PreFightCheckSeconds = 0.1f;

    // The safety net: even if the player goes AFK or never finds the spot, the fight
    // must start. 12s is enough to walk back down the corridor from full setback.
    private const float PreFightHoldSeconds = 12f;

    // Parks the rep clock an hour ahead while the player walks in, so the peek does
    // not start before the fight does.
    private const float PreFightParkSeconds = 3600f;

    private const float AttackerSpawnLiftUnits = 24f;

    private DrillFile? _drillFile;
    private int _matchedVariantIndex;
    private bool _profileRestartPending;
    private BotProfileSet? _botProfiles;
    private string? _bandOverride;
    private double _lastAnnouncedPressure;

    private int _playerWins;
    private int _playerLosses;
    private int _streak;
    private string? _lastResult;
    private CounterStrikeSharp.API.Modules.Timers.Timer? _holdTimer;

    // The rep's measured account of where the killer was, when there is one. Built
    // from the killer's own movement, probed against the ground that is there now,
    // and released once the opponent is seen — so the player sees the approach, not
    // the opponent holding still. Null when peeking is off, or for a demo that never
    // moved far enough to model (in which case the opponent holds, as it always did).
    private PeekRep? _peekRep;
    private PeekGeometry? _peekGeometry;
    private CCSPlayerController? _peekBot;
    private CCSPlayerController? _peekPlayer;
    private DrillEntry? _peekDrill;
    private float _repStartedAt;
    private bool _peekEngaged;

    // How many reps have been played; seeds each rep's plan and spot.
    private int _repetition;

    // !drillgun: play the rep with the player's own gun instead of their demo's. Cleared
    // by !drillgun auto.
    private string? _playerGunOverride;

    private float _attackerScatterUnits;
    private float _attackerLateralScatterUnits;
    private int _placementAttempt;
    private float _repHoldDepth;
    private float _repAlongUnits;
    private float _repLateralUnits;
    private CounterStrikeSharp.API.Modules.Timers.Timer? _preFightTimer;
    private const float PlayerEyeHeightUnits = 60f;

    private DrillEntry? _sessionDrill;
    private long _sessionStartedAtMs;

    private bool _practiceDefaultsApplied;

    // !drillnudge: how far to step the bot along its own sightline before drilling.
    // 0 pins it to the exact kill position.
    private float _attackerNudgeUnits;

    public override string ModuleName => "SelleRex Practice";
    public override string ModuleVersion => "0.3.1";
    public override string ModuleAuthor => "SelleRex";

    private AngleAdjustment Adaptation =>
        _adaptEnabled
            ? AngleAdaptation.For(
                Math.Max(0, _streak), Math.Max(0, -_streak))
            : AngleAdaptation.None;

    // Drills are authored outside the plugin; a server operator places the JSON here.
    private string DrillsDirectory => Path.Combine(
        Server.GameDirectory, "csgo", "addons", "sellerex", "drills");

    private string EngineBotProfilePath => Path.Combine(
        Server.GameDirectory, "csgo", "botprofile.db");

    // What botprofile.db already was when the server came up. A profile staged after
    // that is not live until the server has been restarted, so this is the one thing we
    // can tell live from staged.
    private string ReadEngineBotProfile()
    {
        try
        {
            return File.Exists(EngineBotProfilePath) ? File.ReadAllText(EngineBotProfilePath) : "";
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[SelleRex] Could not read botprofile.db: {Reason}", exception.Message);
            return "";
        }
    }

    private string StagedBotProfilePath => Path.Combine(
        Server.GameDirectory, "csgo", "addons", "sellerex",
        "botprofile.generated.db");

    private string DrillStatusPath => Path.Combine(
        Server.GameDirectory, "csgo", "addons", "sellerex", "status",
        "drill-status.json");

    private string PendingResultsPath => Path.Combine(
        Server.GameDirectory, "csgo", "addons", "sellerex", "results",
        "pending-results.json");

    private string HumanBrainDirectory => Path.Combine(
        Server.GameDirectory, "csgo", "addons", "sellerex", "human-brain");

    private string HumanBrainWorldPath => Path.Combine(HumanBrainDirectory, "world-state.json");
    private string HumanBrainMetaPath => Path.Combine(HumanBrainDirectory, "session-meta.json");
    private string HumanBrainPlanPath => Path.Combine(HumanBrainDirectory, "action-plan.json");
    private string HumanBrainOutcomePath => Path.Combine(HumanBrainDirectory, "outcome.json");
    private bool _humanBrainEnabled = true;
    private Vector _playerRepStart = new(0f, 0f, 0f);
    private HumanActionPlan? _humanActionPlan;
    private float _humanPlanStartedAt;
    private bool _humanPlanReleased;
    private DateTime _humanPlanLoadedAt = DateTime.MinValue;
    private DateTime _humanPlanNotBefore = DateTime.MinValue;

    public override void Load(bool hotReload)
    {
        _engineProfileAtStart = ReadEngineBotProfile();

        RegisterListener<Listeners.OnMapStart>(OnMapStart);
        RegisterListener<Listeners.OnTick>(OnTick);
        RegisterEventHandler<EventPlayerDeath>(OnPlayerDeath, HookMode.Post);
        RegisterEventHandler<EventRoundStart>(OnRoundStart, HookMode.Post);
        RegisterEventHandler<EventPlayerSpawn>(OnPlayerSpawn, HookMode.Post);

        if (hotReload)
        {
            LoadNewestDrillFile(Server.MapName);
        }
    }

    private void OnTick()
    {
        var rep = _peekRep;
        if (rep == null || _peekGeometry == null || _peekDrill == null) return;

        var bot = _peekBot is { IsValid: true } ? _peekBot.PlayerPawn.Value : null;
        // LifeState 0 is alive. A dead or missing bot is left alone, so nothing is teleported
        // between the kill and the next rep.
        if (bot is not { IsValid: true, LifeState: 0 }) return;

        var player = _peekPlayer is { IsValid: true } ? _peekPlayer.PlayerPawn.Value : null;
        var committed = false;
        if (player is { IsValid: true } && player.AbsOrigin is { } p)
        {
            // The player counts as committed once they are 48 units from where the rep put them.
            // The pre-fight gate uses the same 48.
            committed = PeekPlan.PlayerHasCommitted(
                _playerRepStart.X, _playerRepStart.Y, _playerRepStart.Z,
                p.X, p.Y, p.Z, 48d);
        }

        var repElapsed = Server.CurrentTime - _repStartedAt;
        // A loaded action plan takes priority over the peek model on every tick. PeekPlan is
        // consulted only when no usable plan step applies.
        if (TryDriveHumanPlan(bot, repElapsed)) return;

        var state = PeekPlan.Evaluate(rep, _peekGeometry, repElapsed, committed);
        if (state.Driving)
        {
            var position = new Vector(
                (float)state.Position.X, (float)state.Position.Y, (float)state.Position.Z);
            // While the plan drives, the bot is teleported every tick with zero velocity, so the
            // plan alone decides its position and nothing accumulates between ticks.
            bot.Teleport(position, AimFrom(position, _peekDrill, state.AimErrorDegrees), ZeroVelocity);
        }
        else if (!_peekEngaged)
        {
            // The first tick the plan stops driving, the bots are released once. _peekEngaged
            // keeps this from re-issuing bot_stop 0 on every tick afterwards.
            _peekEngaged = true;
            Server.ExecuteCommand("bot_stop 0");
        }
    }

    private void PrepareHumanBrainRep(DrillEntry drill)
    {
        if (!_humanBrainEnabled) return;

        try
        {
            Directory.CreateDirectory(HumanBrainDirectory);
            _humanActionPlan = null;
            _humanPlanLoadedAt = DateTime.MinValue;
            _humanPlanNotBefore = DateTime.UtcNow;
            _humanPlanReleased = false;

            var opponent = ActiveRung?.Opponent ?? drill.Opponent;
            // Skill on 1..100 maps to 0..1, floored at 0.05. Skill 1 gives 0.05, 50 gives about
            // 0.495, and 100 gives 1. With no opponent the value 0.55 is used.
            var measuredSkill = opponent != null
                ? Math.Clamp((opponent.Skill - 1d) / 99d, 0.05, 1d)
                : 0.55;
            // An aggression of 70 or more is reported as the wide style, anything lower as the
            // jiggle style. The style is called "known" only when the measured mix favours wide or
            // ties.
            var styleName = opponent != null && opponent.Aggression >= 70 ? "wide_duelist" : "info_jiggler";
            var styleEvidence = opponent?.Peek?.StyleMix is { } mix &&
                mix.Wide >= mix.Jiggle
                ? "known"
                : "suspected";

            // The meta file and the world file are rewritten on every rep. Any failure is logged
            // at debug level only, so the observation files never stop a rep.
            WriteHumanBrainJson(HumanBrainMetaPath, new
            {
                dataset = "local_dedicated_insecure",
                opt_in = true,
                study_approved = true,
                network = "cs2",
                source_client = "ElleLix",
            });
            WriteHumanBrainJson(HumanBrainWorldPath, new
            {
                dataset = "local_dedicated_insecure",
                opt_in = true,
                study_approved = true,
                network = "cs2",
                map = Server.MapName,
                scenario_id = "angle:" + drill.Id,
                measured_skill = measuredSkill,
                predicted_style = styleName,
                loadout = new
                {
                    difficulty = 100,
                    primary = drill.Loadout?.Bot?.Primary ?? drill.Attacker.Weapon ?? "weapon_ak47",
                },
                style = new
                {
                    evidence = styleEvidence,
                    confidence = opponent == null ? 0.35 : 0.7,
                    reps_observed = 0,
                    version = 1,
                    override_reason = "none",
                    overrides = 0,
                },
                pressure = new { floor = 0.5, streak = _streak, ceiling = 0.5 },
                streak = new { losses = Math.Max(0, -_streak), wins = Math.Max(0, _streak) },
                mode = new { name = "full", level = 0 },
                drill = new
                {
                    id = drill.Id,
                    attacker_position = drill.Attacker.Position,
                    victim_position = drill.Victim.Position,
                    weapon = drill.Attacker.Weapon,
                    opponent_label = opponent?.Label,
                },
                observed_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }
        catch (Exception exception)
        {
            Logger.LogDebug(
                "[SelleRex] Human Player observation write skipped: {Reason}",
                exception.Message);
        }
    }

    private void WriteHumanBrainOutcome(string result)
    {
        if (!_humanBrainEnabled) return;

        try
        {
            WriteHumanBrainJson(HumanBrainOutcomePath, new
            {
                result,
                study_approved = true,
                observed_unix_ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }
        catch (Exception exception)
        {
            Logger.LogDebug(
                "[SelleRex] Human Player outcome write skipped: {Reason}",
                exception.Message);
        }
    }

    private static void WriteHumanBrainJson(string path, object value)
    {
        // The file is written beside the target and then moved over it. A reader polling the path
        // sees either the old file or the whole new one, never a half-written file. Two writers to
        // the same path would share one .tmp name.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private bool TryDriveHumanPlan(CCSPlayerPawn pawn, float elapsedSeconds)
    {
        if (!_humanBrainEnabled || elapsedSeconds < 0f) return false;

        try
        {
            ReloadHumanActionPlan();
            var plan = _humanActionPlan;
            // No plan is driven unless it has steps, its tick rate is within 30..128, and a start
            // time has been set. _humanPlanStartedAt stays 0 until a plan has loaded, so a plan is
            // never replayed from time zero before it exists.
            if (plan?.Steps is not { Length: > 0 } || plan.TickHz is < 30 or > 128 || _humanPlanStartedAt <= 0f) return false;
            var elapsedMs = Math.Max(0f, (Server.CurrentTime - _humanPlanStartedAt) * 1000f);
            // A plan with no duration, or one more than 100 ms past its end, hands control back to
            // the peek model. Returning false here is what lets PeekPlan take over.
            if (plan.DurationMs <= 0 || elapsedMs > plan.DurationMs + 100) return false;
            // The step index is elapsed milliseconds divided by the step length of 1000 / TickHz.
            // At 64 Hz and 500 ms that is 500 / 15.625 = step 32. The clamp holds the last step
            // through the 100 ms grace after DurationMs, so the index never runs past the array.
            var index = Math.Clamp(
                (int)(elapsedMs / (1000f / plan.TickHz)),
                0,
                plan.Steps.Length - 1);
            var step = plan.Steps[index];
            if (!step.IsSafe()) return false;
            if (!_humanPlanReleased)
            {
                _humanPlanReleased = true;
                Server.ExecuteCommand("bot_stop 0");
            }
            ApplyHumanActionStep(pawn, step);
            return true;
        }
        catch (Exception exception)
        {
            Logger.LogDebug("[SelleRex] Human Player action plan skipped: {Reason}", exception.Message);
            return false;
        }
    }

    private void ReloadHumanActionPlan()
    {
        if (!File.Exists(HumanBrainPlanPath)) return;
        var observedAt = File.GetLastWriteTimeUtc(HumanBrainPlanPath);
        // A plan is taken only if its file is newer than the last one loaded and was written no
        // earlier than this rep's preparation. A plan left over from an earlier rep is therefore
        // ignored until a fresh one arrives.
        if (observedAt <= _humanPlanLoadedAt || observedAt < _humanPlanNotBefore) return;

        var plan = JsonSerializer.Deserialize<HumanActionPlan>(
            File.ReadAllText(HumanBrainPlanPath),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (!HumanActionPlan.IsSafe(plan)) return;

        _humanActionPlan = plan;
        _humanPlanLoadedAt = observedAt;
        // Loading a plan restarts its clock, so a plan written mid-rep plays from its first step
        // rather than from the rep's elapsed time.
        _humanPlanStartedAt = Server.CurrentTime;
    }

    private static void ApplyHumanActionStep(CCSPlayerPawn pawn, HumanActionStep step)
    {
        var eye = pawn.EyeAngles;
        // Step rates are in degrees per second and are applied once per server tick, assuming 64
        // ticks a second. A yaw rate of 128 deg/s turns the bot 2 degrees per call.
        const float StepSeconds = 1f / 64f;
        var yaw = NormalizeYaw(eye.Y + step.YawDegS * StepSeconds);
        var pitch = Math.Clamp(eye.X + step.PitchDegS * StepSeconds, -89f, 89f);
        var rad = yaw * (MathF.PI / 180f);
        // Forward and side are unit inputs scaled to 220 units/s in the world frame. At yaw 90
        // with forward 1 and side 0, the velocity is (0, 220). Side +1 moves to the bot's right,
        // which is clockwise from its facing.
        var vx = (MathF.Cos(rad) * step.Forward + MathF.Sin(rad) * step.Side) * 220f;
        var vy = (MathF.Sin(rad) * step.Forward - MathF.Cos(rad) * step.Side)
            * 220f;
        // A null position leaves the bot where it stands; only its view and velocity are replaced
        // on each tick.
        pawn.Teleport(null, new QAngle(pitch, yaw, 0f), new Vector(vx, vy, 0f));
        SetHumanMoveButtons(pawn, step);
    }

    private static void SetHumanMoveButtons(CCSPlayerPawn pawn, HumanActionStep step)
    {
        // These are the engine's input bits. All six are cleared before the step's own are set, so
        // a key held in the previous step never lingers into this one.
        const ulong Forward = 8, Back = 16, Left = 512, Right = 1024;
        const ulong Attack = 1, Duck = 4;
        const ulong ClearMovement = Forward | Back | Left | Right | Attack | Duck;
        var buttons = pawn.MovementServices?.Buttons;
        if (buttons == null) return;

        // The first button state is the "held now" mask for synthetic input.
        var states = buttons.ButtonStates;
        var holdMask = states[0];
        holdMask &= ~ClearMovement;
        // A 0.2 dead zone keeps near-zero analogue values from pressing a key. Movement still
        // comes from the velocity above; the buttons give the bot's animation and firing.
        if (step.Forward > 0.2f) holdMask |= Forward;
        if (step.Forward < -0.2f) holdMask |= Back;
        if (step.Side < -0.2f) holdMask |= Left;
        if (step.Side > 0.2f) holdMask |= Right;
        if (step.Fire) holdMask |= Attack;
        if (step.Duck) holdMask |= Duck;
        states[0] = holdMask;
    }

    private void ReleaseHumanControls()
    {
        try
        {
            var bot = _peekBot?.PlayerPawn.Value;
            if (bot is { IsValid: true })
                SetHumanMoveButtons(bot, new HumanActionStep());
        }
        catch
        {
            // Cleanup happens while players and bots can disconnect; release is optional.
        }
    }

    private static QAngle AimFrom(Vector from, DrillEntry drill, double yawErrorDegrees)
    {
        var dx = (float)drill.Victim.Position[0] - from.X;
        var dy = (float)drill.Victim.Position[1] - from.Y;
        // The aim point is the victim's feet raised by eye height, 60 units.
        var dz = (float)drill.Victim.Position[2] + PlayerEyeHeightUnits - from.Z;
        var horizontal = MathF.Sqrt(dx * dx + dy * dy);

        // Yaw is the heading toward the victim plus the rep's aim error. The error is added before
        // normalising, so a heading of 175 with an error of +10 becomes -175.
        var yaw = MathF.Atan2(dy, dx) * (180f / MathF.PI) + (float)yawErrorDegrees;
        // Source pitch is positive when looking down, hence the minus: a target above the bot
        // gives a negative pitch. A target almost straight above or below gives a pitch of 0
        // instead of ±90.
        var pitch = horizontal < 0.01f ? 0f : -MathF.Atan2(dz, horizontal) * (180f / MathF.PI);
        return new QAngle(Math.Clamp(pitch, -89f, 89f), NormalizeYaw(yaw), 0f);
    }

    /// <summary>
    /// This brings yaw into -180..180. For example, 370 becomes 10 and -190 becomes 170.
    /// </summary>
    private static float NormalizeYaw(float yaw)
    {
        while (yaw > 180f) yaw -= 360f;
        while (yaw < -180f) yaw += 360f;
        return yaw;
    }

    private void ClearPeek()
    {
        // The pre-fight timer is stopped before the peek state is cleared, so a pending BeginFight
        // cannot restart a rep that has already ended.
        StopPreFightTimer();
        // Released while _peekBot still names the bot whose buttons the plan held.
        ReleaseHumanControls();
        _peekRep = null;
        _peekGeometry = null;
        _peekBot = null;
        _peekPlayer = null;
        _peekDrill = null;
        _peekEngaged = false;
        _humanActionPlan = null;
        _humanPlanReleased = false;
        // Releasing the bots here means a cleared rep never leaves the bot frozen by bot_stop 1.
        Server.ExecuteCommand("bot_stop 0");
    }

    private void OnMapStart(string mapName)
    {
        // The previous map's session is over: a round in progress when the map changed
        // will never produce a death, so without this its score would be lost silently.
        FlushSessionResult();
        _activeDrillIndex = -1;
        StopHoldTimer();
        LoadNewestDrillFile(mapName);

        // The flag is reset here so the first RoundStart of the new map re-applies
        // practice defaults.
        _practiceDefaultsApplied = false;
        _autoStartArmed = true;

        WriteDrillStatus(active: false);
        ClearPeek();
    }

    private HookResult OnPlayerSpawn(EventPlayerSpawn @event, GameEventInfo info)
    {
        // Auto-start fires at most once per arm. It needs a human on a playing team, a drill list
        // for the map, and no drill running.
        if (!_autoStartEnabled || !_autoStartArmed || _activeDrillIndex >= 0)
            return HookResult.Continue;
        if (_mapDrills.Count == 0) return HookResult.Continue;

        var player = @event.Userid;
        if (player is not { IsValid: true, IsBot: false }) return HookResult.Continue;
        if (player.Team is not (CsTeam.Terrorist or CsTeam.CounterTerrorist))
            return HookResult.Continue;

        // Disarming before the timer means a second spawn during the 1.5 s delay cannot queue a
        // second start.
        _autoStartArmed = false;

        AddTimer(AutoStartDelaySeconds, () =>
        {
            // The checks are repeated after the delay, because the player may have left or started
            // a drill in the meantime.
            if (_activeDrillIndex >= 0 || !player.IsValid || _mapDrills.Count == 0) return;
            Reply(player, "Starting your top angle. !drills to see the rest, !drillauto off to start them yourself.");
            StartDrill(player, 0);
        });

        return HookResult.Continue;
    }

    [ConsoleCommand("css_drillauto", "Start your top drill automatically on spawn: on or off.")]
    public void OnDrillAutoCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
        {
            var arg = command.GetArg(1).ToLowerInvariant();
            if (arg == "on" || arg == "off")
                _autoStartEnabled = arg == "on";
        }

        Reply(player, _autoStartEnabled
            ? "Auto-start on — spawning puts you on your top angle."
            : "Auto-start off — use !drill <n> to start one.");
    }

    private HookResult OnRoundStart(EventRoundStart @event, GameEventInfo info)
    {
        // Defaults are applied only on the first round start of a map. Later rounds, including
        // those after every rep's death, leave any cvar the player changed alone.
        if (_practiceDefaultsApplied) return HookResult.Continue;
        _practiceDefaultsApplied = true;
        ApplyPracticeDefaults();
        return HookResult.Continue;
    }

    private void ApplyPracticeDefaults()
    {
        // The cfg sets the practice environment once, at the first RoundStart of a map.
        Server.ExecuteCommand("exec sellerex_practice.cfg");
        Logger.LogInformation("[SelleRex] Re-applied practice defaults after map load.");
    }

    private void LoadNewestDrillFile(string mapName)
    {
        // All per-file state is cleared before loading. A rejected or missing file therefore
        // leaves no drills and no profiles, rather than those of the previous file.
        _drillFile = null;
        _mapDrills = [];
        _botProfiles = null;
        _bandOverride = null;
        _lastAnnouncedPressure = 0;

        try
        {
            Directory.CreateDirectory(DrillsDirectory);
            var directory = new DirectoryInfo(DrillsDirectory);
            // Only the most recently written .json file is used. Older files in the directory are
            // ignored.
            var file = directory
                .GetFiles("*.json")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file == null)
            {
                Logger.LogInformation(
                    "[SelleRex] No drill file found in {Directory}. Download one from sellerex.example/practice.",
                    DrillsDirectory);
                return;
            }

            _drillFile = DrillCatalog.Parse(File.ReadAllText(file.FullName));
            _mapDrills = DrillCatalog.DrillsForMap(_drillFile, mapName);
            Logger.LogInformation(
                "[SelleRex] Loaded {File}: {Count} drill(s) for {Map}.",
                file.Name,
                _mapDrills.Count,
                mapName);
            // Profiles are synced only after a successful parse. A parse failure skips this and
            // leaves _botProfiles null.
            SyncBotProfileDb();
        }
        catch (DrillCatalogException exception)
        {
            Logger.LogWarning("[SelleRex] Drill file rejected: {Reason}", exception.Message);
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[SelleRex] Drill file load failed: {Reason}", exception.Message);
        }
    }

    [ConsoleCommand("css_drills", "List SelleRex drills, or reload with 'reload'.")]
    public void OnDrillsCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount > 1 && command.GetArg(1).Equals("reload", StringComparison.OrdinalIgnoreCase))
        {
            LoadNewestDrillFile(Server.MapName);
        }

        if (_mapDrills.Count == 0)
        {
            Reply(
                player,
                "No drills for " + Server.MapName + ". Put your drill file in addons/sellerex/drills and run !drills reload.");
        }
        else
        {
            Reply(player, $"{_mapDrills.Count} drill(s) for {Server.MapName}:");
            for (var index = 0; index < _mapDrills.Count; index++)
            {
                var drill = _mapDrills[index];
                var versus = drill.Opponent is { } opponent
                    ? $" · vs {opponent.Weapon ?? "mixed"} bot ({opponent.Confidence})"
                    : "";
                Reply(player, $"  {index + 1}. {drill.Title} ({drill.Stats.HeadshotRatePercent}% HS){versus}");
            }
        }

        // The file usually covers the whole pool. The rest are one command away.
        if (_drillFile is not null)
        {
            foreach (var map in _drillFile.Maps)
            {
                if (!map.Map.Equals(Server.MapName, StringComparison.OrdinalIgnoreCase) &&
                    map.Drills.Count > 0)
                {
                    Reply(player, $"  … {map.Drills.Count} more on {map.Map} — switch with !drillmap {map.Map}");
                }
            }
        }
        Reply(player, "Start: !drill <n> · next: !next · your gun: !drillgun ak47|auto · start back: !drillsetback 160 · bot spot: !drillnudge 24, !drillscatter 28 · bot: !drillmode hold|reactive, !drillpeek <units>|off, !drillband 20000|off, !drilladapt on|off · stop: !stopdrill.");
    }

    [ConsoleCommand(
        "css_drillmap",
        "Change level to another map from the drill file.")]
    public void OnDrillMapCommand(
        CCSPlayerController player,
        CommandInfo command)
    {
        if (_drillFile == null || command.ArgCount < 2)
        {
            Reply(player, "Usage: !drillmap <map from !drills>.");
            return;
        }

        var requestedMap = command.GetArg(1);
        var target = _drillFile.Maps.FirstOrDefault(
            map => map.Map.Equals(
                       requestedMap,
                       StringComparison.OrdinalIgnoreCase) &&
                   map.Drills.Count > 0);
        if (target == null)
        {
            Reply(player, $"No drills exist for '{requestedMap}'.");
            return;
        }

        // The map name goes straight into a server command, so only plain names pass.
        if (!target.Map.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '/' or '.'))
        {
            Reply(player, $"'{target.Map}' is not a map name that can be loaded.");
            return;
        }

        Reply(player, $"Switching to {target.Map} ({target.Drills.Count} drills)…");
        Server.ExecuteCommand("changelevel " + target.Map);
    }

    [ConsoleCommand("css_drill", "Start a SelleRex drill by number.")]
    public void OnDrillCommand(CCSPlayerController player, CommandInfo command)
    {
        if (player == null || !player.IsValid) return;
        if (command.ArgCount < 2 ||
            !int.TryParse(command.GetArg(1), out var number) ||
            number < 1 ||
            number > _mapDrills.Count)
        {
            Reply(player, $"Usage: !drill <1-{_mapDrills.Count}> (see !drills).");
            return;
        }

        StartDrill(player, number - 1);
    }

    [ConsoleCommand("css_next", "Advance to the next SelleRex drill.")]
    public void OnNextCommand(CCSPlayerController player, CommandInfo command)
    {
        if (player == null || _mapDrills.Count == 0) return;
        // Adding Count before the modulo makes "no active drill" (-1) give index 0, and the last
        // drill wraps to 0.
        var next = (_activeDrillIndex + 1 + _mapDrills.Count) % _mapDrills.Count;
        StartDrill(player, next);
    }

    [ConsoleCommand("css_drillmode", "Switch bot mode: hold (leashed to the angle) or reactive (vanilla AI).")]
    public void OnModeCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
            _holdMode = !command.GetArg(1).Equals("reactive", StringComparison.OrdinalIgnoreCase);
        Reply(player, "Bot mode: " + (_holdMode ? "hold" : "reactive") + ".");
    }

    [ConsoleCommand("css_drillnudge", "How far to step the bot along its sightline (0-128 units).")]
    public void OnDrillNudgeCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2 &&
            float.TryParse(command.GetArg(1), out var value) &&
            value >= 0f &&
            value <= 128f)
        {
            _attackerNudgeUnits = value;
        }

        Reply(
            player,
            $"Bot placed {_attackerNudgeUnits:0} units along its sightline. " +
            "Restart the drill (!drill) to apply.");
    }

    [ConsoleCommand(
        "css_drillpeek",
        "Cap the peek depth in units, or 'off' / 'on'. Applies from the next rep.")]
    public void OnDrillPeekCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
        {
            var arg = command.GetArg(1).ToLowerInvariant();
            if (arg is "off" or "on")
            {
                _peekEnabled = arg == "on";
                // Turning peeking on restores the modelled depth (-1). Turning it off also tears
                // down any peek already in progress.
                if (_peekEnabled) _peekDepthOverride = -1f;
                else ClearPeek();
            }
            else if (float.TryParse(arg, out var depth) &&
                     depth >= 0f &&
                     depth <= 400f)
            {
                _peekDepthOverride = depth;
                _peekEnabled = true;
            }
        }

        if (!_peekEnabled)
        {
            Reply(player, "Peeking off — the bot starts on the angle and fights immediately.");
            return;
        }

        Reply(player,
            _peekDepthOverride < 0f ? "Peek depth: from the opponent's own model, probed for room behind the angle and brought forward if it is buried. !drillpeek 64 caps it; !drillpeek 0 pins the bot to the spot." :
            _peekDepthOverride == 0f ? "Peek depth capped at 0 — the bot holds the killer's spot and times its fight, but does not move. !drillpeek on returns it to the modelled depth." :
                     $"Peek depth capped at {_peekDepthOverride:0} units back from the angle; the model may use less. !drillpeek 0 pins the bot to the spot.");
    }

    private static PeekRep OnVerifiedGround(PeekRep rep, float depth) => new()
    {
        Style = rep.Style,
        TriggerDelaySeconds = rep.TriggerDelaySeconds,
        HoldDepthUnits = depth,
        ApproachSpeed = rep.ApproachSpeed,
        SettleSeconds = rep.SettleSeconds,
        PreAimErrorDegrees = rep.PreAimErrorDegrees,
        JiggleCount = rep.JiggleCount,
        LateralUnits = depth > 0 ? rep.LateralUnits : 0,
        PreAimSign = rep.PreAimSign,
    };

    private LoadoutSet? PlayerLoadout(DrillEntry drill)
    {
        var recorded = drill.Loadout?.Player;
        // The gun override replaces only the primary, and only when the drill records a player
        // loadout. With no record, the player gets no loadout at all.
        if (recorded == null || _playerGunOverride == null) return recorded;

        return new()
        {
            Primary = _playerGunOverride,
            Secondary = recorded.Secondary,
            Knife = recorded.Knife,
            Armor = recorded.Armor,
            Defuser = recorded.Defuser,
        };
    }

    [ConsoleCommand("css_drillgun", "Set the gun you rehearse with, e.g. !drillgun ak47. 'auto' uses your record.")]
    public void OnDrillGunCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
        {
            var token = command.GetArg(1).ToLowerInvariant().Trim();
            if (token is "auto" or "default")
            {
                _playerGunOverride = null;
            }
            else
            {
                var candidate = token.StartsWith("weapon_", StringComparison.Ordinal)
                    ? token
                    : "weapon_" + token;
                // Accept only a plausible weapon name. Anything arbitrary is
                // refused rather than handed to give_loadout.
                if (candidate.Length <= 48 &&
                    candidate.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
                {
                    _playerGunOverride = candidate;
                }
                else
                {
                    Reply(player, "That is not a weapon name. Try !drillgun ak47.");
                    return;
                }
            }
        }

        var drill = _activeDrillIndex >= 0 && _activeDrillIndex < _mapDrills.Count
            ? _mapDrills[_activeDrillIndex]
            : null;
        Reply(player, _playerGunOverride != null
            ? $"You rehearse with {_playerGunOverride} from the next rep. !drillgun auto to go back to your own record."
            : $"You rehearse with {PlayerLoadout(drill ?? new()) ?.Primary ?? "your spawn weapons"}"
              + (drill?.Loadout == null ? "." : $" — {drill.Loadout.PlayerPrimarySource}."));
    }

    [ConsoleCommand("css_drillbot", "Set bot difficulty 0 (easy) to 3 (elite). Applies from the next rep.")]
    public void OnBotDifficultyCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2 &&
            int.TryParse(command.GetArg(1), out var value) &&
            value >= 0 &&
            value <= 3)
        {
            _botDifficulty = value;
        }

        Reply(
            player,
            $"Bot difficulty: {_botDifficulty}. Restart the drill (!drill) to apply.");
    }

    [ConsoleCommand("css_drilledge", "Pick the calibrated opponent: easier, matched, or harder.")]
    public void OnEdgeCommand(CCSPlayerController player, CommandInfo command)
    {
        if (_botProfiles == null)
        {
            Reply(player, "No skill calibration in the drill file — download a fresh one from sellerex.example/practice.");
            return;
        }
        if (command.ArgCount >= 2)
        {
            var arg = command.GetArg(1).ToLowerInvariant();
            // Any word other than these three leaves the edge unchanged; the reply still reports
            // the current edge.
            if (arg is "easier" or "matched" or "harder") _botEdge = arg;
        }

        var label = _activeDrillIndex >= 0 && _activeDrillIndex < _mapDrills.Count
            ? _mapDrills[_activeDrillIndex].Opponent?.Label
            : null;
        label ??= _drillFile?.BotProfile?.CalibrationLabel;
        Reply(player, label == null
            ? $"Calibrated opponent: {_botEdge}. Restart the drill to apply."
            : $"Calibrated opponent: {_botEdge} — {label}. Restart the drill to apply.");
    }

    // The band the server is set to fight, or null for the matched opponent. Resolved
    // against the file's ladder, because every bot profile is written from a rung there,
    // so there is nothing to invent and nothing that can drift out of step.
    private SkillLadderRung? ActiveRung => _bandOverride is not null
        ? _drillFile?.Ladder.FirstOrDefault(rung => string.Equals(rung.BandId, _bandOverride, StringComparison.Ordinal))
        : null;

    /// A band id such as "20k", a CS Rating such as "20000", or "off". Exact ids are
    /// taken literally; a number resolves to the band that contains it, so a sharer who
    /// knows their own CS Rating can copy theirs straight into the command.
    private SkillLadderRung? ResolveRung(string requested)
    {
        var ladder = _drillFile?.Ladder;
        if (ladder == null || ladder.Count == 0) return null;

        var wanted = requested.Trim().ToLowerInvariant();
        var byId = ladder.FirstOrDefault(rung =>
            string.Equals(rung.BandId, wanted, StringComparison.OrdinalIgnoreCase));
        // An exact band id wins over reading the text as a number.
        if (byId is not null) return byId;

        // Commas and underscores are dropped, and a trailing k multiplies by 1000. "20k" and
        // "20,000" both resolve to 20000.
        var digits = wanted.Replace(",", "").Replace("_", "");
        var thousand = digits.EndsWith('k');
        if (thousand) digits = digits[..^1];
        if (!int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rating)) return null;
        if (thousand) rating *= 1000;

        // A rung matches when MinRating <= rating < MaxRating, and a null MaxRating is open-ended.
        // 20000 falls into a 20000..25000 band, not into 15000..20000.
        return ladder.FirstOrDefault(rung => rating >= rung.MinRating && (rung.MaxRating is not int max || rating < max));
    }

    // Said once per step, and only when the session has actually moved the dial. A
    // fixed benchmark adapts to nothing, and must say so rather than sound like it did.
    private void AnnounceAdaptation()
    {
        if (!_adaptEnabled)
        {
            // Re-arm, so the next time the dial moves beyond the hysteresis the player
            // is told it moved — however small that step was relative to any earlier one.
            _lastAnnouncedPressure = 0;
            return;
        }

        var pressure = Adaptation.Pressure;
        // Changes smaller than 0.3 in pressure are not announced. For example, going from 0.5 to
        // 0.7 stays silent, while 0.5 to 0.8 is announced.
        if (Math.Abs(pressure - _lastAnnouncedPressure) < 0.3) return;
        _lastAnnouncedPressure = pressure;

        var line = AngleAdaptation.Describe(
            Math.Max(0, _streak), Math.Max(0, -_streak));
        if (line == null) return;

        var listener = Utilities.GetPlayers()
            .FirstOrDefault(candidate => candidate.IsValid && !candidate.IsBot);
        if (listener != null) Reply(listener, line);
    }

    [ConsoleCommand("css_drilladapt", "Let the opponent adjust to how the session is going: on or off.")]
    public void OnAdaptCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
        {
            var arg = command.GetArg(1).ToLowerInvariant();
            if (arg is "on" or "off")
            {
                _adaptEnabled = arg == "on";
                // Toggling adaptation resets the last announced pressure so the next real change
                // is reported.
                _lastAnnouncedPressure = 0;
            }
        }

        Reply(
            player,
            _adaptEnabled
                ? "The opponent adjusts how it takes the angle as the session goes — never how it shoots, which stays measured from your demos. !drilladapt off for a fixed benchmark."
                : "The opponent plays every rep the same. !drilladapt on to let it answer you.");
    }

    [ConsoleCommand("css_drillband", "Fight a CS Rating band instead of your matched bot: !drillband 20000, or 'off'.")]
    public void OnBandCommand(CCSPlayerController player, CommandInfo command)
    {
        var ladder = _drillFile?.Ladder;
        if (ladder is null || ladder.Count == 0)
        {
            Reply(player, "This drill file has no skill ladder — download a fresh one from sellerex.example/practice.");
            return;
        }

        if (command.ArgCount < 2)
        {
            var available = string.Join(" · ", ladder.Select(
                rung => $"{rung.BandId} ({rung.Label})"));
            Reply(player, ActiveRung is null
                ? $"Fighting your matched opponent. Pick a band: {available}."
                : $"Fighting {ActiveRung.Label}. !drillband off to go back to your matched opponent.");
            return;
        }

        var requested = command.GetArg(1);
        if (requested.Equals("off", StringComparison.OrdinalIgnoreCase) ||
            requested.Equals("matched", StringComparison.OrdinalIgnoreCase))
        {
            _bandOverride = null;
            Reply(player, "Back to your matched opponent from the next rep.");
            return;
        }

        var rung = ResolveRung(requested);
        if (rung is null)
        {
            Reply(player, "No band by that name or rating. Try !drillband 20000, or !drillband for the list.");
            return;
        }

        // A band is accepted only if its bot profile was built. The reply tells the player to
        // restart rather than silently fighting the stock bot.
        if (_botProfiles?.ForBand(rung.BandId) is null)
        {
            Reply(player, $"{rung.Label} is in the drill file but its bot is not loaded yet — restart the practice server once.");
            return;
        }

        _bandOverride = rung.BandId;
        var detail = rung.RatedPlayers > 0
            ? " — " + (rung.Opponent?.Label ?? $"{rung.RatedPlayers} rated players")
            : "";
        Reply(player, $"Fighting {rung.Label}{detail}. Restart the drill to apply; !drillband off to go back.");
    }

    private void SyncBotProfileDb()
    {
        if (_drillFile == null) return;

        try
        {
            var all = _drillFile.Maps.SelectMany(map => map.Drills).ToList();
            var profiles = BotProfileDb.Build(_drillFile.BotProfile, all, _drillFile.Ladder);
            if (profiles.IsEmpty)
            {
                // Nothing to stage; the default opponent is what the server has anyway.
                _botProfiles = null;
                return;
            }

            _botProfiles = profiles;

            var staged = File.Exists(StagedBotProfilePath)
                ? File.ReadAllText(StagedBotProfilePath)
                : "";
            // The staged file is rewritten only when its text differs, so reloads do not touch the
            // file's timestamp for nothing.
            if (!string.Equals(profiles.Text, staged, StringComparison.Ordinal))
            {
                Directory.CreateDirectory(
                    Path.GetDirectoryName(StagedBotProfilePath)!);
                File.WriteAllText(StagedBotProfilePath, profiles.Text);
            }

            // CS2 reads botprofile.db at startup, so what the file says and what the
            // server is actually fighting with come apart the moment the file changes.
            // Every matched rep then runs a bot that is not the one on the label — and
            // the player has no way to tell, because nothing on screen looks different.
            // Compare against what the server actually has, and say so plainly when
            // they disagree.
            _profileRestartPending = !string.Equals(
                profiles.Text, _engineProfileAtStart, StringComparison.Ordinal);
            Logger.LogInformation(
                _profileRestartPending
                    ? "[SelleRex] Staged {Count} matched opponent(s); restart the practice server once to fight them."
                    : "[SelleRex] {Count} matched opponent(s) live in this server.",
                profiles.ByDrill.Values.Distinct().Count());
        }
        catch (Exception exception)
        {
            Logger.LogWarning(
                "[SelleRex] botprofile.db write failed: {Reason}",
                exception.Message);
        }
    }

    // Each opponent gets its own leash, so nobody is dragged back to a position it was
    // never supposed to reach.
    private static float HoldLeashFor(DrillEntry drill)
    {
        if (drill.Opponent == null) return HoldLeashUnits;
        // Aggression, clamped to 0..100, maps linearly onto 110..280 units. Aggression 0 gives a
        // 110 leash, 50 gives 110 + 85 = 195, and 100 gives 110 + 170 = 280. The outer clamp keeps
        // the result inside MinHoldLeashUnits..MaxHoldLeashUnits even if those constants are
        // changed later.
        return Math.Clamp(
            MinHoldLeashUnits +
                (float)Math.Clamp(drill.Opponent.Aggression, 0d, 100d) /
                100f * 170f,
            MinHoldLeashUnits,
            MaxHoldLeashUnits);
    }

    [ConsoleCommand("css_stopdrill", "Stop the active SelleRex drill.")]
    public void OnStopCommand(CCSPlayerController player, CommandInfo command)
    {
        FlushSessionResult();
        _activeDrillIndex = -1;
        StopHoldTimer();
        ClearPeek();
        // The quota is dropped to 0 before the kick, so the server does not refill the slot with a
        // new bot.
        Server.ExecuteCommand("bot_quota 0");
        Server.ExecuteCommand("bot_kick");
        WriteDrillStatus(active: false);
        Reply(player, $"Drill stopped. Score this session: {_playerWins}W / {_playerLosses}L.");
    }

    /// The session written down, once. Called wherever a session ends — stop, advance,
    /// map change — so a score is never lost just because the player moved on.
    private void FlushSessionResult()
    {
        var drill = _sessionDrill;
        // An empty session (no reps) is not logged. Clearing _sessionDrill makes a second call for
        // the same session a no-op, so stop followed by map change writes one entry.
        if (drill == null || _playerWins + _playerLosses == 0) return;
        _sessionDrill = null;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingResultsPath)!);
            var existing = File.Exists(PendingResultsPath)
                ? File.ReadAllText(PendingResultsPath)
                : null;
            // The whole log is read, appended to, and rewritten in place. A failure is logged and
            // the session's result is dropped, since _sessionDrill is already cleared.
            File.WriteAllText(
                PendingResultsPath,
                ResultsLog.Append(existing, new DrillSessionResult
                {
                    DrillId = drill.Id,
                    Map = _sessionMap,
                    BotVariant = _sessionVariant,
                    Wins = _playerWins,
                    Losses = _playerLosses,
                    StartedAt = _sessionStartedAtMs,
                    EndedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                }));
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[SelleRex] results log write failed: {Reason}", exception.Message);
        }
    }

    private void WriteDrillStatus(bool active)
    {
        var drill = _sessionDrill;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DrillStatusPath)!);
            var snapshot = new DrillStatusSnapshot
            {
                Active = active,
                DrillId = drill?.Id ?? "",
                Number = _activeDrillIndex >= 0 ? _activeDrillIndex + 1 : 0,
                Title = drill?.Title ?? "",
                Place = drill?.Stats.PlaceName ?? "",
                Map = _sessionMap.Length > 0 ? _sessionMap : Server.MapName,
                Weapon = drill?.Attacker.Weapon,
                Opponent = drill?.Opponent?.Label,
                Confidence = drill?.Opponent?.Confidence,
                BotVariant = _sessionVariant,
                Edge = _botEdge,
                Wins = _playerWins,
                Losses = _playerLosses,
                Streak = _streak,
                LastResult = _lastResult,
                Reps = _playerWins + _playerLosses,
                StartedAt = _sessionStartedAtMs,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            File.WriteAllText(DrillStatusPath, DrillStatus.Serialize(snapshot));
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[SelleRex] drill status write failed: {Reason}", exception.Message);
        }
    }

    /// The variant a chosen bot name stands for: "stock" when there is no profile
    /// behind it, otherwise the label the name was written under.
    private static string VariantFromBotName(BotVariantNames? bots, string? chosen)
    {
        // Comparison is by exact name. A name matching none of the named variants is reported as
        // "matched".
        if (bots == null || chosen == null) return "stock";
        if (chosen == bots.Twitchy)       return "twitchy";
        if (chosen == bots.Steady)        return "steady";
        if (chosen == bots.Easier)        return "easier";
        if (chosen == bots.Harder)        return "harder";
        return "matched";
    }

    private void StartDrill(CCSPlayerController player, int index)
    {
        if (player.Team is not CsTeam.Terrorist and not CsTeam.CounterTerrorist)
        {
            Reply(player, "Join a team first — drills need you on CT or T.");
            return;
        }

        var drill = _mapDrills[index];
        // Restarting the same drill keeps the score and streak. Only a different index flushes and
        // resets them.
        var isNewDrill = index != _activeDrillIndex;
        _activeDrillIndex = index;
        if (isNewDrill)
        {
            // Switching angles hands you a different bot. The old score belongs to the
            // opponent you walked away from, so it is recorded and then retired.
            FlushSessionResult();
            _playerWins = 0;
            _playerLosses = 0;
            _streak = 0;
            _lastResult = null;
            _autoStartArmed = false;
            Reply(
                player,
                $"Drill: {drill.Title} — {drill.Stats.RecentDeaths} recent deaths across {drill.Stats.MatchCount} matches.");
        }
        // Every bot is kicked before one is added, so the bot found in AnchorRep is the one
        // spawned here.
        Server.ExecuteCommand("bot_kick");
        var bandRung = ActiveRung;
        // Fall back to the stock profile instead of spawning no opponent at all while
        // the restart that writes the matched one is still pending.
        var variant = _profileRestartPending
            ? null
            : (bandRung != null ? _botProfiles?.ForBand(bandRung.BandId) : _botProfiles?.For(drill.Id));
        var botName = variant?.ForEdge(_botEdge, _matchedVariantIndex);
        // A named profile bot gets the highest difficulty, which leaves its behaviour to the
        // profile. The !drillbot setting applies only to the stock bot.
        Server.ExecuteCommand($"bot_difficulty {(botName == null ? _botDifficulty : 3)}");
        Server.ExecuteCommand("mp_autoteambalance 0; mp_limitteams 0; bot_join_after_player 0");
        Server.ExecuteCommand("bot_quota_mode normal; bot_quota 1");
        // The bot joins the team opposite the player.
        var addCommand = player.Team == CsTeam.CounterTerrorist ? "bot_add_t" : "bot_add_ct";
        Server.ExecuteCommand(botName == null ? addCommand : $"{addCommand} {botName}");
        // Each matched rep moves to the next matched variant, so consecutive reps rotate through
        // them. The other edges do not advance the counter.
        if (botName != null && _botEdge == "matched") _matchedVariantIndex++;
        if (isNewDrill)
        {
            _sessionDrill = drill;
            _sessionMap = Server.MapName;
            _sessionVariant = VariantFromBotName(variant, botName);
            _sessionStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            WriteDrillStatus(active: true);
        }
        if (isNewDrill)
        {
            if (botName != null)
            {
                var label = bandRung?.Opponent?.Label ?? bandRung?.Label ?? drill.Opponent?.Label
                    ?? _drillFile?.BotProfile?.CalibrationLabel;
                Reply(player, label == null ? $"Opponent: {_botEdge}." : $"Opponent: {_botEdge} — {label}.");
            }
            else if (_profileRestartPending)
            {
                Reply(player, "Matched bot profile written — restart the practice server once to enable it (using stock difficulty until then).");
            }
        }

        // The bot is not in the player list when bot_add returns, so anchoring is polled. That
        // gives up to 10 tries 0.3 s apart, about 3 s in all.
        AddTimer(
            BotSpawnPollSeconds,
            () => AnchorRep(player, drill, attempt: 1));
    }

    // Puts the bot on its angle and the player on theirs, equips both, and starts the
    // leash. Called once per rep, and retried while the bot has not spawned yet.
    private void AnchorRep(CCSPlayerController player, DrillEntry drill, int attempt)
    {
        if (!player.IsValid) return;
        var playerPawn = player.PlayerPawn.Value;
        if (playerPawn is not { IsValid: true }) return;

        // The first valid bot is used; the kick and a quota of 1 leave one bot on the server.
        var bot = Utilities.GetPlayers().FirstOrDefault(
            candidate => candidate.IsValid && candidate.IsBot);
        var botPawn = bot?.PlayerPawn.Value;
        if (botPawn is not { IsValid: true })
        {
            if (attempt < BotSpawnMaxAttempts)
            {
                AddTimer(
                    BotSpawnPollSeconds,
                    () => AnchorRep(player, drill, attempt + 1));
                return;
            }

            Reply(player, "No bot could be spawned. Check the server log, then try !drill again.");
            return;
        }

        // Any previous rep's peek state, timers and held buttons are cleared before placement
        // starts.
        ClearPeek();

        // Bots are frozen until BeginFight or the peek model releases them. Without this the bot
        // would fight before the player is placed.
        Server.ExecuteCommand("bot_stop 1");

        _repetition += 1;
        // The rep counter advances before the spot is chosen, and the attempt counter is reset.
        // Each rep is seeded differently, and the first placement is always the plain nudge.
        _placementAttempt = 0;
        // A rep the placement probe had to reset still keeps the rep's own
        // spot — otherwise the drill starts on whatever the player did last.
        ScatterThisRep(drill);

        TeleportPlayerToApproach(playerPawn, drill);

        // This runs before the peek plan is built, so the plan file's timestamp floor is set
        // before any plan for this rep could appear.
        PrepareHumanBrainRep(drill);

        var opponent = ActiveRung?.Opponent ?? drill.Opponent;
        var peekingOn = _peekEnabled && opponent != null;
        var rep = peekingOn
            ? PeekPlan.Plan(drill, opponent!, _repetition, Adaptation)
            : null;
        // The depth is resolved once per rep. The burial probe may then shorten it, and _peekRep
        // is rebuilt from the shortened value.
        _repHoldDepth = rep == null ? 0f : RequestedHoldDepth(rep);

        var spawned = PlaceBotForRep(botPawn, drill, rep);
        // Say where the bot actually is, once it has settled. The depth that was
        // asked for is not the depth the rep gets: the spot is probed under the
        // bot, so a retreat that buries it is shortened on the spot and the
        // opponent's model is brought forward to the spot that was settled.
        ReportPlacement(player, bot!, drill, rep, spawned);

        // The rep's own weapon, not another: the drill's account of the killer's, or
        // the player's own when they have asked for that with !drillgun.
        EquipLoadout(bot!, drill.Loadout?.Bot, drill.Attacker.Weapon ?? "weapon_ak47", isPlayer: false);
        var playerLoadout = PlayerLoadout(drill);
        if (playerLoadout == null) player.GiveNamedItem("item_assaultsuit");
        else EquipLoadout(player, playerLoadout, "weapon_ak47", isPlayer: true);

        // The death left the round frozen. Unfreeze it so the rep actually starts.
        Server.ExecuteCommand("mp_freezetime 0");

        if (rep != null)
        {
            // The opponent holds still until the fight begins, then the plan drives it.
            _peekRep = OnVerifiedGround(rep, _repHoldDepth);
            _peekBot = bot;
            _peekPlayer = player;
            _peekDrill = drill;
            _peekEngaged = false;

            // Until BeginFight runs, repElapsed is about -3600 s. TryDriveHumanPlan returns at
            // once and the peek model sees no time passing.
            _repStartedAt = Server.CurrentTime + PreFightParkSeconds;
            // The commit check in OnTick measures from the spawn chosen in
            // TeleportPlayerToApproach, including its fall-back to the death spot.
            _playerRepStart = _playerRepSpawn;
        }

        StartPreFight(player, peekingOn);
        StopHoldTimer();

        if (_holdMode)
        {
            // The anchor is captured now. A later re-roll moves the bot, but the leash still
            // measures from this rep's first spot.
            var anchor = AttackerSpawn(drill);
            var leash = HoldLeashFor(drill);
            _holdTimer = AddTimer(
                HoldCheckSeconds,
                () =>
                {
                    if (_activeDrillIndex < 0)
                    {
                        StopHoldTimer();
                        return;
                    }

                    // A rep timing its own peek is not being held over there — it is on
                    // its way to the angle, and that is the part the player is meant to see.
                    if (_peekRep != null && !_peekEngaged) return;

                    if (!bot!.IsValid) return;
                    var pawn = bot.PlayerPawn.Value;
                    if (pawn is not { IsValid: true, LifeState: 0 }) return;
                    var origin = pawn.AbsOrigin;
                    if (origin == null) return;

                    var dx = origin.X - anchor.X;
                    var dy = origin.Y - anchor.Y;
                    var dz = origin.Z - anchor.Z;
                    // Squared distances are compared, so no square root is taken. With a leash of
                    // 195, the bot is pulled back beyond 38025 squared units.
                    if (dx * dx + dy * dy + dz * dz > leash * leash) TeleportAttacker(pawn, drill);
                },
                TimerFlags.REPEAT);
        }
    }

    private void StartPreFight(CCSPlayerController player, bool peeking)
    {
        StopPreFightTimer();

        // No setback: start on the killing spot where the death happened. Fire the
        // countdown unconditionally — this path has no gate.
        if (_playerSetbackUnits <= 0f)
        {
            player.PrintToCenter("Ready…");
            AddTimer(CountdownSeconds, () => BeginFight(player, peeking));
            return;
        }

        // Setback: the player starts back from the spot and walks in. Start the fight
        // only once they have committed — moved far enough from where they were put.
        // PreFightHoldSeconds is the safety net for an AFK player who never finds the
        // spot: the fight launches regardless so the drill can never be wedged.
        player.PrintToCenter("Walk in when you're ready");
        // Time is counted per timer tick, so the safety net fires after about 120 checks of 0.1 s.
        float waited = 0f;
        _preFightTimer = AddTimer(
            PreFightCheckSeconds,
            () =>
            {
                if (_activeDrillIndex < 0 || !player.IsValid) { StopPreFightTimer(); return; }
                waited += PreFightCheckSeconds;

                var playerPawn = player.PlayerPawn.Value;
                var absOrigin  = playerPawn != null ? playerPawn.AbsOrigin : null;
                var committed =
                    absOrigin is { } origin &&
                    PeekPlan.PlayerHasCommitted(
                        _playerRepSpawn.X, _playerRepSpawn.Y, _playerRepSpawn.Z,
                        origin.X, origin.Y, origin.Z,
                        48d);

                // The fight starts on the first tick that either the player has moved 48 units or
                // 12 s have passed.
                if (!committed && waited < PreFightHoldSeconds) return;

                StopPreFightTimer();
                BeginFight(player, peeking);
            },
            TimerFlags.REPEAT);
    }

    private void BeginFight(CCSPlayerController player, bool peeking)
    {
        if (peeking)
        {
            // The peek-entrance timer starts NOW, not when AnchorRep placed the bot.
            _repStartedAt = Server.CurrentTime;
            // The action plan is also re-based to the fight start, so a plan loaded during
            // pre-fight starts at its first step.
            _humanPlanStartedAt = _repStartedAt;
        }
        else
        {
            // Without a peek, nothing else releases the bots, so the release happens here.
            Server.ExecuteCommand("bot_stop 0");
        }
        if (player.IsValid) player.PrintToCenter("GO!");
    }

    private void StopPreFightTimer()
    {
        _preFightTimer?.Kill();
        _preFightTimer = null;
    }

    private void ReportPlacement(
        CCSPlayerController player,
        CCSPlayerController bot,
        DrillEntry drill,
        PeekRep? planned,
        Vector intended)
    {
        AddTimer(PlacementCheckSeconds, () =>
        {
            if (_activeDrillIndex < 0 || !player.IsValid) return;
            var attacker = bot.PlayerPawn.Value;
            if (attacker == null || !attacker.IsValid) return;
            var settled = attacker.AbsOrigin;
            if (settled == null) return;

            // The bot counts as settled if it is within 24 units of the intended height. A larger
            // drop or lift means it fell through or was pushed out.
            var onGround = SpawnScatter.SettledOnSurface(
                intended.Z, settled.Z, AttackerSpawnLiftUnits);

            if (_placementDiagnostics)
            {
                Reply(
                    player,
                    $"Rep {_repetition}: placed at {intended.X:0} {intended.Y:0} {intended.Z:0} " +
                    $"(along {_repAlongUnits:0}, side {_repLateralUnits:0}, try {_placementAttempt + 1}), " +
                    $"now at {settled.X:0} {settled.Y:0} {settled.Z:0} — {(onGround ? "settled" : "STUCK")}.");
            }
            Logger.LogInformation(
                "[SelleRex] placement intended=({IX},{IY},{IZ}) " +
                "settled=({SX},{SY},{SZ}) ok={Ok} attempt={Attempt}",
                intended.X, intended.Y, intended.Z,
                settled.X, settled.Y, settled.Z, onGround, _placementAttempt);

            if (onGround) return;

            // With 5 attempts the bot is placed at most five times in one rep, counting the first.
            // After that the player is told, and the last spot stays.
            if (_placementAttempt + 1 >= PlacementMaxAttempts)
            {
                Reply(
                    player,
                    "Every spot near this angle buries the bot. Try !drillnudge 0 or " +
                    "!drillscatter 60, or !next for another angle.");
                return;
            }

            _placementAttempt++;

            // A spot that buries the bot: pull the hold back first, and only re-roll
            // the spot once there is no depth left to give.
            if (HoldDepthProbe.CanRetreat(_repHoldDepth))
            {
                _repHoldDepth = HoldDepthProbe.AfterBurial(_repHoldDepth);
            }
            else
            {
                ScatterThisRep(drill);
            }
            var replaced = PlaceBotForRep(attacker, drill, planned);
            // Only the spot changed; the account of the killer is still the drill's.
            if (planned != null) _peekRep = OnVerifiedGround(planned, _repHoldDepth);
            // Each re-placement schedules its own check, so checks chain until the bot settles or
            // attempts run out.
            ReportPlacement(player, bot, drill, planned, replaced);
        });
    }

    [ConsoleCommand(
        "css_drillscatter",
        "How far the bot's spot varies per rep, in units (0 pins it).")]
    public void OnDrillScatterCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2 &&
            float.TryParse(command.GetArg(1), out var value) &&
            value >= 0f &&
            value <= 128f)
        {
            _attackerScatterUnits = value;
            // Sideways scatter is half of the along scatter, capped at 32. A value of 28 gives 14
            // sideways; 100 gives 32.
            _attackerLateralScatterUnits = Math.Clamp(
                value * 0.5f,
                0f,
                32f);
        }

        Reply(
            player,
            $"Bot spot varies ±{_attackerScatterUnits:0}u along the sightline and " +
            $"±{_attackerLateralScatterUnits:0}u sideways, around the " +
            $"{_attackerNudgeUnits:0}u nudge. Applies from the next rep.");
    }

    [ConsoleCommand(
        "css_drillsetback",
        "How far back you start, in units. 0 starts you on the spot.")]
    public void OnDrillSetbackCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2 &&
            float.TryParse(command.GetArg(1), out var value) &&
            value >= 0f &&
            value <= 512f)
        {
            _playerSetbackUnits = value;
        }

        Reply(
            player,
            _playerSetbackUnits <= 0f
                ? "You start on the spot you died, and the fight starts on a countdown."
                : $"You start {_playerSetbackUnits:0} units back and walk in — the bot answers when you commit. Applies from the next rep.");
    }

    [ConsoleCommand("css_drilldebug", "Report where the bot is placed each rep: on or off.")]
    public void OnDrillDebugCommand(CCSPlayerController player, CommandInfo command)
    {
        if (command.ArgCount >= 2)
        {
            var arg = command.GetArg(1).ToLowerInvariant();
            if (arg is "on" or "off") _placementDiagnostics = arg == "on";
        }

        Reply(
            player,
            "Placement diagnostics: " + (_placementDiagnostics ? "on" : "off") + ".");
    }

    // Where the bot is placed for this rep: the node the player died facing, shifted
    // along its own sightline. Single source of truth for the rep about to be played.
    private Vector AttackerSpawn(DrillEntry drill)
    {
        var ax = (float)drill.Attacker.Position[0];
        var ay = (float)drill.Attacker.Position[1];
        var az = (float)drill.Attacker.Position[2];
        var dx = (float)drill.Victim.Position[0] - ax;
        var dy = (float)drill.Victim.Position[1] - ay;
        var horizontal = MathF.Sqrt(dx * dx + dy * dy);
        // When the two positions are within 1 unit horizontally, there is no sightline to step
        // along. The bot goes on the kill spot, raised by 24.
        if (horizontal < 1f)
        {
            return new Vector(ax, ay, az + AttackerSpawnLiftUnits);
        }

        var forwardX = dx / horizontal;
        var forwardY = dy / horizontal;
        // Forward is the unit vector toward the victim, and lateral is that vector turned 90°
        // counter-clockwise. Facing +X, along 24 and lateral 10 gives (+24, +10).
        return new Vector(
            ax + forwardX * _repAlongUnits - forwardY * _repLateralUnits,
            ay + forwardY * _repAlongUnits + forwardX * _repLateralUnits,
            az + AttackerSpawnLiftUnits);
    }

    // Reroll the spot for this rep only. The first try is the nudge itself.
    private void ScatterThisRep(DrillEntry drill)
    {
        // The first placement of a rep is deterministic: exactly the nudge, with no sideways step.
        if (_placementAttempt == 0)
        {
            _repAlongUnits = _attackerNudgeUnits;
            _repLateralUnits = 0f;
            return;
        }

        // Later tries step further back along the sightline, where geometry
        // that buried a node tends to be free.
        var range = MathF.Min(
            128f,
            MathF.Max(_attackerNudgeUnits, 16f * _placementAttempt));
        // The offset is seeded by drill, rep and attempt, so the same rep and attempt always give
        // the same spot.
        var offset = SpawnScatter.For(
            drill.Id,
            _repetition,
            range,
            MathF.Min(_attackerScatterUnits, range * 0.25f),
            _attackerLateralScatterUnits,
            _placementAttempt);
        _repAlongUnits = (float)offset.AlongUnits;
        _repLateralUnits = (float)offset.LateralUnits;
    }

    // The depth asked of this rep. -1 is the unset sentinel (no override given).
    private float RequestedHoldDepth(PeekRep rep) =>
        HoldDepthProbe.Requested(rep.HoldDepthUnits, _peekDepthOverride);

    // Puts the bot on its sightline and aims it. With a peek it stands further back, so
    // the bot has to walk in to reach the angle and the player watches that — the death
    // spot is only ever where the rep ENDS, never where the player is left waiting.
    //
    // Returns the rep's intended spawn, restored from the saved offsets rather than
    // re-rolled. ScatterThisRep decides once per rep what distance the bot occupies;
    // if PlaceBotForRep re-rolled that same decision it would place the bot at a
    // second random offset, and ReportPlacement would compare the settled
    // position against the wrong intended.
    private Vector PlaceBotForRep(CCSPlayerPawn pawn, DrillEntry drill, PeekRep? planned)
    {
        var spawn = AttackerSpawn(drill);
        _peekGeometry = new PeekGeometry(
            spawn.X, spawn.Y, spawn.Z,
            drill.Victim.Position[0], drill.Victim.Position[1]);

        // With no plan, or no depth left after probing, the bot stands on the nudged kill spot
        // with the drill's recorded angles.
        if (planned == null || _repHoldDepth <= 0)
        {
            TeleportAttacker(pawn, drill);
            return spawn;
        }

        // The same frame the plan drives from, so arriving is arriving.
        var hold = _peekGeometry.HoldPoint(_repHoldDepth);
        var position = new Vector((float)hold.X, (float)hold.Y, (float)hold.Z);
        pawn.Teleport(position, AimFrom(position, drill, planned.PreAimErrorDegrees * planned.PreAimSign), ZeroVelocity);
        return position;
    }

    private void TeleportAttacker(CCSPlayerPawn pawn, DrillEntry drill)
    {
        pawn.Teleport(
            AttackerSpawn(drill),
            new QAngle((float)drill.Attacker.Angles[0], (float)drill.Attacker.Angles[1], 0),
            ZeroVelocity);
    }

    private void TeleportPlayerToApproach(CCSPlayerPawn pawn, DrillEntry drill)
    {
        var vx = (float)drill.Victim.Position[0];
        var vy = (float)drill.Victim.Position[1];
        var vz = (float)drill.Victim.Position[2];
        var dx = vx - (float)drill.Attacker.Position[0];
        var dy = vy - (float)drill.Attacker.Position[1];
        var distance = MathF.Sqrt(dx * dx + dy * dy);

        // No setback: spawn straight onto the death spot. Also taken when there is no
        // usable direction (stacked at the anchor). Otherwise step `setback` units back
        // along the line from the attacker through the victim.
        var spawn = distance < 1f || _playerSetbackUnits <= 0f
            ? new Vector(vx, vy, vz + 4f)
            : new Vector(
                vx + dx / distance * _playerSetbackUnits,
                vy + dy / distance * _playerSetbackUnits,
                vz + 4f);
        // The spawn is recorded before the teleport; the later fall-back replaces it, so the commit
        // checks measure from where the player was finally put.
        _playerRepSpawn = spawn;
        var victimAngles = new QAngle(
            (float)drill.Victim.Angles[0],
            (float)drill.Victim.Angles[1],
            0);
        pawn.Teleport(spawn, victimAngles, ZeroVelocity);
        // The death spot itself is not checked; only a set-back spot can land in a wall.
        if (_playerSetbackUnits <= 0f) return;

        // The step is not traced, so a doorway or corner can leave the player stuck
        // in the wall beside the floor. The bot's own placement is already checked
        // for exactly this; the player's is checked here.
        AddTimer(PlacementCheckSeconds, () =>
        {
            if (_activeDrillIndex < 0 || !pawn.IsValid) return;
            var actual = pawn.AbsOrigin;
            if (actual == null) return;
            // The tolerance is 4 units, the same as the lift, so any drop larger than the lift
            // counts as blocked.
            if (SpawnScatter.SettledOnSurface(spawn.Z, actual.Z, 4d)) return;

            var plantedOnSpot = new Vector(
                vx, vy, vz + 4f);
            _playerRepSpawn = _playerRepStart = plantedOnSpot;
            pawn.Teleport(plantedOnSpot, victimAngles, ZeroVelocity);
            Logger.LogInformation(
                "[SelleRex] player set-back point was blocked; started them on the death spot instead.");
        });
    }

    private static void Teleport(CCSPlayerPawn pawn, DrillActor actor)
    {
        pawn.Teleport(
            new Vector(
                (float)actor.Position[0],
                (float)actor.Position[1],
                (float)actor.Position[2] + 4f),
            new QAngle((float)actor.Angles[0], (float)actor.Angles[1], 0),
            ZeroVelocity);
    }

    private static void EquipLoadout(
        CCSPlayerController target,
        LoadoutSet? loadout,
        string fallbackPrimary,
        bool isPlayer)
    {
        // Weapons are removed first so the loadout replaces, rather than adds to, what the pawn
        // carried from the last rep.
        target.RemoveWeapons();

        var knife = loadout?.Knife ?? "weapon_knife";
        var secondary = loadout?.Secondary;
        // A recorded loadout with no primary gives no primary. The fallback is used only when
        // there is no loadout at all.
        var primary = loadout == null ? fallbackPrimary : loadout.Primary;

        target.GiveNamedItem(knife);
        if (!string.IsNullOrEmpty(secondary)) target.GiveNamedItem(secondary);
        target.GiveNamedItem("item_assaultsuit");
        if (loadout?.Defuser == true) target.GiveNamedItem("item_defuser");

        if (!string.IsNullOrEmpty(primary))
        {
            target.GiveNamedItem(primary);
            // Only the player is switched to the gun; the secondary is selected when there is no
            // primary.
            if (isPlayer) target.ExecuteClientCommand("use " + primary);
        }
        else if (isPlayer && !string.IsNullOrEmpty(secondary))
        {
            target.ExecuteClientCommand("use " + secondary);
        }
    }

    private HookResult OnPlayerDeath(EventPlayerDeath @event, GameEventInfo info)
    {
        // Deaths outside an active drill, or after the drill list shrank on reload, are not
        // scored.
        if (_activeDrillIndex < 0 || _activeDrillIndex >= _mapDrills.Count) return HookResult.Continue;
        var victim = @event.Userid;
        if (victim == null || !victim.IsValid) return HookResult.Continue;

        // The player is the opponent when the bot dies, so the player won the rep.
        if (victim.IsBot)
        {
            _playerWins++;
            // The streak is positive for wins and negative for losses, and it resets to ±1 on a
            // change. For example, -3 followed by a win becomes 1.
            _streak = _streak >= 0 ? _streak + 1 : 1;
            _lastResult = "win";
        }
        else
        {
            _playerLosses++;
            _streak = _streak <= 0 ? _streak - 1 : -1;
            _lastResult = "loss";
        }
        WriteDrillStatus(active: true);
        // The outcome is written before ClearPeek, while the rep's plan state still exists.
        WriteHumanBrainOutcome(victim.IsBot ? "kill" : "death");
        AnnounceAdaptation();
        ClearPeek();

        var human = Utilities.GetPlayers().FirstOrDefault(
            candidate => candidate.IsValid && !candidate.IsBot);
        if (human == null) return HookResult.Continue;

        human.PrintToCenter(victim.IsBot
            ? $"WON — {_playerWins}W / {_playerLosses}L"
            : $"LOST — {_playerWins}W / {_playerLosses}L");

        // The index is captured so that a rep reset queued for one drill does nothing if the
        // player switched or stopped drills within 1.5 s.
        var drillIndex = _activeDrillIndex;
        AddTimer(
            RepResetDelaySeconds,
            () =>
            {
                if (_activeDrillIndex == drillIndex && human.IsValid)
                    AnchorRep(human, _mapDrills[drillIndex], 1);
            });
        return HookResult.Continue;
    }

    private void StopHoldTimer()
    {
        _holdTimer?.Kill();
        _holdTimer = null;
    }

    private static void Reply(CCSPlayerController player, string message)
    {
        // A command from the server console has no player, so the reply goes to the console
        // instead.
        if (player != null && player.IsValid)
        {
            player.PrintToChat(" [SelleRex] " + message);
        }
        else
        {
            Server.PrintToConsole("[SelleRex] " + message);
        }
    }

    private IReadOnlyList<DrillEntry> _mapDrills = [];
    private int _activeDrillIndex = -1;
    private bool _holdMode = true;
    private int _botDifficulty = 3;
    private string _botEdge = "matched";
    private string _engineProfileAtStart = "";

    private static readonly Vector ZeroVelocity = new(0, 0, 0);
    private bool _adaptEnabled = true;
    private bool _autoStartArmed = true;
    private bool _autoStartEnabled = true;

    private bool _peekEnabled = true;

    /// The cap on how far back from the angle the bot may stand, set by !drillpeek.
    /// -1 leaves the depth to the opponent's model; 0 pins the bot to the spot.
    private float _peekDepthOverride = -1f;

    private bool _placementDiagnostics = true;

    // How far back the player is set before the fight. 0 disables the setback
    // entirely — the player starts on the death spot and the fight launches on a
    // short countdown instead.
    private float _playerSetbackUnits = 160f;

    /// Where the player is put for this rep. Read back by the commit check, which
    /// would otherwise have to guess it.
    private Vector _playerRepSpawn = new(0f, 0f, 0f);

    /// The session as it began, so a result is credited to the opponent that was
    /// actually faced rather than to whatever is selected when the round ends.
    private string _sessionMap = "";
    private string _sessionVariant = "stock";
}
