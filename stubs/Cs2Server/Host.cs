// Stand-in for what the CS2 server and its plugin host do around the ElleLix plugin: restart with the staged
// bot profile, load the plugin, register its console commands, start the map, and run console lines.
using System.Globalization;
using System.Reflection;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Utils;
using ElleLix;

namespace Cs2Server;

public sealed class Host : IDisposable
{
    private readonly Dictionary<string, Action<CCSPlayerController?, CommandInfo>> _commands =
        new(StringComparer.OrdinalIgnoreCase);

    public Host(string gameDirectory, string map)
    {
        // Restarting the practice server is what puts a staged bot profile live.
        var staged = Path.Combine(gameDirectory, "csgo", "addons", "sellerex", "botprofile.generated.db");
        if (File.Exists(staged))
        {
            File.Copy(staged, Path.Combine(gameDirectory, "csgo", "botprofile.db"), overwrite: true);
        }

        StandInGame.Reset(gameDirectory);
        var plugin = new ElleLixPlugin();
        plugin.Load(false);
        foreach (var method in typeof(ElleLixPlugin).GetMethods())
        {
            if (method.GetCustomAttribute<ConsoleCommandAttribute>() is { } command)
            {
                _commands[command.Command] = method.CreateDelegate<Action<CCSPlayerController?, CommandInfo>>(plugin);
            }
        }

        StandInGame.ChangeLevel(map);
    }

    /// Runs one console line; false once the line is quit.
    public bool Run(string line)
    {
        var text = line.Trim();
        if (text.StartsWith("say ", StringComparison.Ordinal)) text = text[4..].TrimStart();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;

        var human = StandInGame.Human;
        if (words[0].StartsWith('!'))
        {
            // A chat command runs its css_ command as the human.
            if (_commands.TryGetValue("css_" + words[0][1..], out var chat)) chat(human, new CommandInfo("css_" + text[1..]));
            else Console.WriteLine($"[say] {human.PlayerName}: {text}");
            return true;
        }

        if (_commands.TryGetValue(words[0], out var console))
        {
            console(null, new CommandInfo(text));
            return true;
        }

        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "team" when words.Length == 2:
                StandInGame.JoinTeam(words[1] == "t" ? CsTeam.Terrorist : CsTeam.CounterTerrorist);
                break;
            case "wait" when words.Length == 2:
                StandInGame.Wait(Number(1));
                break;
            case "move" when words.Length == 4:
                human.PlayerPawn.Value.Teleport(new Vector(Number(1), Number(2), Number(3)), null, null);
                break;
            case "kill" when words.Length == 2:
                var victim = words[1] == "me" ? human : Utilities.GetPlayers().FirstOrDefault(player => player.IsBot);
                if (victim != null) StandInGame.Kill(victim);
                break;
            case "status":
                StandInGame.Status();
                break;
            case "quit":
                return false;
            default:
                Server.ExecuteCommand(text);
                break;
        }

        return true;
    }

    public void Dispose() => StandInGame.Shutdown();
}
