// Stand-in for CounterStrikeSharp.API's module types (commands, timers, vectors, teams): only what the
// ElleLix plugin calls.
namespace CounterStrikeSharp.API.Core.Attributes.Registration
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute(string command, string description) : Attribute
    {
        public string Command { get; } = command;
        public string Description { get; } = description;
    }
}

namespace CounterStrikeSharp.API.Modules.Commands
{
    // The command line split on spaces; argument 0 is the command itself.
    public sealed class CommandInfo(string commandString)
    {
        private readonly string[] _args = commandString.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        public int ArgCount => _args.Length;

        public string GetArg(int index) => index < _args.Length ? _args[index] : "";
    }
}

namespace CounterStrikeSharp.API.Modules.Timers
{
    [Flags]
    public enum TimerFlags
    {
        REPEAT = 1,
    }

    // Run by the stand-in game's clock when due; a repeating timer again every interval until killed.
    public sealed class Timer
    {
        internal Timer(float interval, Action callback, TimerFlags flags, float due)
        {
            Interval = interval;
            Callback = callback;
            Flags = flags;
            Due = due;
        }

        internal float Interval { get; }
        internal Action Callback { get; }
        internal TimerFlags Flags { get; }
        internal float Due { get; set; }
        internal bool Killed { get; private set; }

        public void Kill() => Killed = true;
    }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    public enum CsTeam
    {
        None,
        Terrorist,
        CounterTerrorist,
    }

    public class Vector(float x, float y, float z)
    {
        public float X { get; set; } = x;
        public float Y { get; set; } = y;
        public float Z { get; set; } = z;
    }

    // Pitch, yaw, roll.
    public class QAngle(float x, float y, float z)
    {
        public float X { get; set; } = x;
        public float Y { get; set; } = y;
        public float Z { get; set; } = z;
    }
}
