// Stand-in for starting a CS2 dedicated server with the ElleLix plugin: Cs2Server <game folder> [map], then
// console lines on standard input.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Cs2Server <game folder> [map]");
    return 2;
}

using var host = new Cs2Server.Host(args[0], args.Length > 1 ? args[1] : "de_dust2");
while (Console.ReadLine() is { } line && host.Run(line))
{
}

return 0;
