// Stand-in for a CS2 dedicated server running CounterStrikeSharp, which can't run here. It loads
// the plug-ins of the CounterStrikeSharp folder given as its argument and reads console lines from
// standard input (see Host.Console); frames and timers run while it waits. End of input quits.
using System.Collections.Concurrent;
using CounterStrikeSharp.Hosting;

Host.LoadPlugins(args[0]);
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
while (!lines.IsCompleted)
    if (lines.TryTake(out var line, 10)) Host.Console(line);
    else Host.Run(0);
