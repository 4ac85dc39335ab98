// Stand-in for CounterStrikeSharp and the CS2 server around it, not the real library: the members
// VoteScript calls, and Host, which loads plug-ins and takes console lines as the server would.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Admin;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Entities;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;
using CounterStrikeSharp.Hosting;

namespace CounterStrikeSharp.API
{
    public static class Server
    {
        public static string MapName { get; internal set; } = "de_dust2";
        internal static readonly ConcurrentQueue<Action> Frames = new();
        // Any thread may queue an action; the server's thread runs it in Host.Run.
        public static void NextFrame(Action task) => Frames.Enqueue(task);
        public static void ExecuteCommand(string command) => Host.Print("exec " + command);
    }

    public static class Utilities
    {
        public static List<CCSPlayerController> GetPlayers() => Host.Players.ToList();
        public static CCSPlayerController? GetPlayerFromSteamId(ulong steamId) => Host.Players.FirstOrDefault(p => p.SteamID == steamId);
    }
}

namespace CounterStrikeSharp.API.Core
{
    /// <summary>
    /// Stores any delegate, but Host.Console only ever invokes OnClientAuthorized handlers, and
    /// only when a player connects; other listeners never fire here.
    /// </summary>
    public abstract class BasePlugin
    {
        public abstract string ModuleName { get; }
        public abstract string ModuleVersion { get; }
        public virtual string ModuleAuthor => "";
        public string ModuleDirectory { get; internal set; } = "";
        public virtual void Load(bool hotReload) { }
        public void RegisterListener<T>(T handler) where T : Delegate => Host.Handlers.Add(handler);
        /// <summary>
        /// Returns nothing in this stub, unlike CounterStrikeSharp, whose AddTimer returns the
        /// Timer it creates.
        /// </summary>
        public void AddTimer(float interval, Action callback, TimerFlags? flags = null) =>
            Host.Timers.Add(new PluginTimer(interval, callback, flags == TimerFlags.REPEAT) { Due = DateTime.UtcNow.AddSeconds(interval) });
    }

    public class BasePluginConfig { }

    public interface IPluginConfig<T> where T : BasePluginConfig, new()
    {
        T Config { get; set; }
        void OnConfigParsed(T config);
    }

    public static class Listeners
    {
        public delegate void OnClientAuthorized(int playerSlot, SteamID steamId);
    }

    public sealed class CCSPlayerController
    {
        internal CCSPlayerController(ulong steamId, int userId) { SteamID = steamId; UserId = userId; PlayerPawn = new(new(this)); }
        public bool IsValid { get; internal set; } = true;
        // Bots have no Steam account: their SteamID is 0.
        public bool IsBot => SteamID == 0;
        public ulong SteamID { get; }
        public int? UserId { get; }
        public bool PawnIsAlive { get; internal set; } = true;
        public CHandle<CCSPlayerPawn> PlayerPawn { get; }
        public void PrintToChat(string message) => Host.Print($"chat {SteamID}: {message}");
    }

    public sealed class CHandle<T>(T value) { public T? Value => value; }

    public sealed class CCSPlayerPawn(CCSPlayerController controller)
    {
        /// <summary>
        /// Only the position is printed; angles and velocity are ignored, unlike the game, which
        /// applies all three to the pawn.
        /// </summary>
        public void Teleport(Vector? position, QAngle? angles, Vector? velocity) => Host.Print($"teleport {controller.SteamID} {position}");
    }
}

namespace CounterStrikeSharp.API.Core.Attributes.Registration
{
    public sealed class ConsoleCommandAttribute : Attribute
    {
        internal readonly string Command;
        /// <summary>
        /// The description is dropped; only the command name is kept, for matching in Host.Console.
        /// </summary>
        public ConsoleCommandAttribute(string command, string description) => Command = command;
    }
}

namespace CounterStrikeSharp.API.Modules.Admin
{
    public static class AdminManager
    {
        // groups (#...) and permissions (@...) per SteamID64; a player loses them on disconnect
        internal static readonly Dictionary<ulong, HashSet<string>> Granted = new();

        public static void AddPlayerToGroup(SteamID steamId, params string[] groups) => Change(steamId, "add group", groups);
        public static void AddPlayerPermissions(SteamID steamId, params string[] flags) => Change(steamId, "add permission", flags);
        /// <summary>
        /// removeInheritedFlags is ignored here; the groups are simply taken out of the player's
        /// stored set.
        /// </summary>
        public static void RemovePlayerFromGroup(SteamID steamId, bool removeInheritedFlags, params string[] groups) => Change(steamId, "remove group", groups);
        public static void RemovePlayerPermissions(SteamID steamId, params string[] flags) => Change(steamId, "remove permission", flags);

        private static void Change(SteamID steamId, string change, string[] names)
        {
            if (!Granted.TryGetValue(steamId.SteamId64, out var held)) Granted[steamId.SteamId64] = held = new();
            foreach (var name in names)
            {
                if (change.StartsWith("add")) held.Add(name); else held.Remove(name);
                Host.Print($"admin {steamId.SteamId64} {change} {name}");
            }
        }
    }
}

namespace CounterStrikeSharp.API.Modules.Commands
{
    public sealed class CommandInfo
    {
        private readonly string[] args;
        internal CommandInfo(string[] args) => this.args = args;
        // the command's name counts as the first argument
        public int ArgCount => args.Length;
        public string GetArg(int index) => index < args.Length ? args[index] : "";
    }

    public enum CommandUsage { CLIENT_ONLY }

    public sealed class CommandHelperAttribute : Attribute
    {
        /// <summary>
        /// All arguments are discarded, so Host.Console enforces no minimum argument count and no
        /// client-only rule, unlike CounterStrikeSharp, which checks them before the handler runs.
        /// </summary>
        public CommandHelperAttribute(int minArgs, string usage, CommandUsage whoCanExecute) { }
    }
}

namespace CounterStrikeSharp.API.Modules.Entities
{
    public sealed class SteamID(ulong id) { public ulong SteamId64 => id; }
}

namespace CounterStrikeSharp.API.Modules.Timers
{
    public enum TimerFlags { REPEAT = 1 }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    public sealed class Vector(float x, float y, float z)
    {
        public override string ToString() => $"{x} {y} {z}";
    }

    public sealed class QAngle { }
}

namespace CounterStrikeSharp.Hosting
{
    internal sealed record PluginTimer(float Interval, Action Callback, bool Repeat)
    {
        public DateTime Due;
    }

    // What CounterStrikeSharp does for its plug-ins, on the thread that calls these methods.
    public static class Host
    {
        public static readonly List<string> Output = new();
        internal static readonly List<CCSPlayerController> Players = new();
        internal static readonly List<Delegate> Handlers = new();
        internal static readonly List<PluginTimer> Timers = new();
        private static readonly List<BasePlugin> Plugins = new();
        private static int lastUserId;

        public static void Print(string line) { System.Console.WriteLine(line); Output.Add(line); }

        // Loads plugins/NAME/NAME.dll under root, each in a fresh load context, as a new start.
        public static void LoadPlugins(string root)
        {
            Plugins.Clear(); Handlers.Clear(); Timers.Clear();
            foreach (var folder in Directory.GetDirectories(Path.Combine(root, "plugins")))
            {
                var file = Path.Combine(folder, Path.GetFileName(folder) + ".dll");
                if (!File.Exists(file)) continue;
                var assembly = new AssemblyLoadContext(file).LoadFromAssemblyPath(Path.GetFullPath(file));
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract))
                {
                    var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                    plugin.ModuleDirectory = folder;
                    var face = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IPluginConfig<>));
                    if (face != null)
                    {
                        var configType = face.GetGenericArguments()[0];
                        var configFile = Path.Combine(root, "configs", "plugins", plugin.ModuleName, plugin.ModuleName + ".json");
                        if (!File.Exists(configFile))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
                            File.WriteAllText(configFile, JsonSerializer.Serialize(Activator.CreateInstance(configType), configType, new JsonSerializerOptions { WriteIndented = true }));
                        }
                        face.GetMethod("OnConfigParsed")!.Invoke(plugin, new[] { JsonSerializer.Deserialize(File.ReadAllText(configFile), configType) });
                    }
                    plugin.Load(false);
                    Plugins.Add(plugin);
                    Print($"loaded {plugin.ModuleName} {plugin.ModuleVersion}");
                }
            }
        }

        // One console line: map, connect, disconnect, kill, spawn, wait, or STEAMID64 COMMAND [ARGS].
        public static void Console(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) return;
            if (words[0] == "map") { Server.MapName = words[1]; Print("map " + words[1]); return; }
            if (words[0] == "wait") { Run(double.Parse(words[1])); return; }
            var id = ulong.Parse(words[0] is "connect" or "disconnect" or "kill" or "spawn" ? words[1] : words[0]);
            var player = Utilities.GetPlayerFromSteamId(id);
            if (words[0] == "connect")
            {
                if (player != null) return;
                Players.Add(player = new CCSPlayerController(id, ++lastUserId));
                Print($"{line} (userid {lastUserId})");
                foreach (var listener in Handlers.OfType<Listeners.OnClientAuthorized>()) listener(Players.IndexOf(player), new SteamID(id));
                return;
            }
            if (player == null) { Print($"no player {id}"); return; }
            if (words[0] == "disconnect") { player.IsValid = false; Players.Remove(player); AdminManager.Granted.Remove(id); Print(line); }
            else if (words[0] is "kill" or "spawn") { player.PawnIsAlive = words[0] == "spawn"; Print(line); }
            else
            {
                var command = words.Skip(1).ToArray();
                var handlers = Plugins.SelectMany(p => p.GetType().GetMethods()
                    .Where(m => m.GetCustomAttributes<ConsoleCommandAttribute>().Any(a => a.Command == command[0]))
                    .Select(m => (p, m))).ToList();
                if (handlers.Count == 0) Print("unknown command " + command[0]);
                foreach (var (plugin, method) in handlers) method.Invoke(plugin, new object[] { player, new CommandInfo(command) });
            }
        }

        // Runs queued frames and due timers for the given seconds, or until the condition holds.
        public static void Run(double seconds, Func<bool>? until = null)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                while (Server.Frames.TryDequeue(out var task)) task();
                foreach (var timer in Timers.Where(t => t.Due <= DateTime.UtcNow).ToList())
                {
                    timer.Callback();
                    if (timer.Repeat) timer.Due = timer.Due.AddSeconds(timer.Interval); else Timers.Remove(timer);
                }
                if (until?.Invoke() == true) return;
                Thread.Sleep(10);
            } while (DateTime.UtcNow < end);
        }
    }
}
