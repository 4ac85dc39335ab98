/*
 * Runs a Counter-Strike 2 server plugin that asks a web API which vote rewards a player can claim
 * and then hands them out. A console command sends a per-player reference and the list of reward
 * types this server can give, on a background task. The result comes back to the game thread,
 * where each returned item becomes timed admin groups or permissions, a teleport, or configured
 * console commands. Claim references and group expiry times are kept in one JSON file that is
 * rewritten after every change. A login listener and a repeating timer add unexpired groups and
 * remove expired ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Admin;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Entities;
using CounterStrikeSharp.API.Modules.Timers;
using CounterStrikeSharp.API.Modules.Utils;

namespace VoteScriptCS2;

public sealed class VoteConfig : BasePluginConfig
{
    [JsonPropertyName("Url")]
    public string Url { get; set; } = "https://rewards.example";
    [JsonPropertyName("ApiKey")]
    public string ApiKey { get; set; } = "";
    [JsonPropertyName("Commands")]
    public Dictionary<string, List<string>> Commands { get; set; } = new() { ["credits"] = new() { "css_givecredits {steamid} {amount}" } };
    [JsonPropertyName("Groups")]
    public Dictionary<string, string> Groups { get; set; } = new();
    /// <summary>
    /// Keys are "map/place"; a value needs exactly three numbers (x, y, z), or Give does not
    /// teleport.
    /// </summary>
    [JsonPropertyName("Places")]
    public Dictionary<string, float[]> Places { get; set; } = new();
    [JsonPropertyName("MaxDays")]
    public int MaxDays { get; set; } = 365;
}

public sealed class VoteScriptCS2 : BasePlugin, IPluginConfig<VoteConfig>
{
    public override string ModuleName => "VoteScript";
    public override string ModuleVersion => "2.1.0";
    public override string ModuleAuthor => "BelsaRel";

    /// <summary>
    /// Prefixes that Kind accepts as a kind; a key with any other prefix counts as "item".
    /// </summary>
    static readonly HashSet<string> Known = new()
        { "vip", "group", "permission", "title", "teleport", "storage", "until", "unlock", "xp", "boost", "effect", "outfit", "mount", "spell", "badge", "run", "custom" };

    private Stored stored = new();
    public VoteConfig Config { get; set; } = new();
    private string DataFile => Path.Combine(ModuleDirectory, "votescript-data.json");
    /// <summary>
    /// SteamIDs with a claim in flight: OnClaim adds the entry and Finish removes it, so a player
    /// has at most one request running.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, bool> busy = new();
    /// <summary>
    /// A request that runs past the timeout throws into OnClaim's catch, which leaves the answer
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };

    public override void Load(bool hotReload)
    {
        // If reading or parsing fails, stored keeps its empty default and only the error is
        // logged.
        try { if (File.Exists(DataFile)) stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(DataFile)) ?? new(); }
        catch (Exception error) { Console.WriteLine($"[VoteScript] {DataFile}: {error.Message}"); }

        RegisterListener<Listeners.OnClientAuthorized>((_, id) => Server.NextFrame(() => Groups(id.SteamId64)));
        // Every 60 seconds online human players are re-checked, so groups expire during play and
        // not only at login.
        AddTimer(60, () => { foreach (var player in Utilities.GetPlayers()) if (!player.IsBot) Groups(player.SteamID); }, TimerFlags.REPEAT);
    }

    private void Keep()
    {
        try
        {
            // Writing to a temporary file and moving it over the old one means a failed write
            // leaves the previous data file in place.
            File.WriteAllText(DataFile + ".tmp", JsonSerializer.Serialize(stored));
            File.Move(DataFile + ".tmp", DataFile, true);
        }
        catch (Exception error) { Console.WriteLine("[VoteScript] cannot save: " + error.Message); }
    }

    public void OnConfigParsed(VoteConfig config) => Config = config;

    [ConsoleCommand("css_claimvote", "Claim your vote rewards")]
    [CommandHelper(0, "", CommandUsage.CLIENT_ONLY)]
    public void OnClaim(CCSPlayerController player, CommandInfo command)
    {
        if (player == null || !player.IsValid) return;
        var id = player.SteamID;
        if (!busy.TryAdd(id, true)) { player.PrintToChat("Your votes are already being checked."); return; }

        var code = command.ArgCount > 1 ? command.GetArg(1) : null;
        // With no code the slot is "steamid|". The reference stays until Finish removes it, so a
        // retry after a failed request sends the same ref to the API.
        var slot = id + "|" + code;
        if (!stored.Refs.TryGetValue(slot, out var reference))
        {
            stored.Refs[slot] = reference = "cs2-" + Guid.NewGuid().ToString("N");
            Keep();
        }

        // everything this server can give to a player
        var types = string.Join(",", Types());
        // A missing UserId becomes -1, so {userid} is filled with "#-1".
        var userId = player.UserId ?? -1;
        // The HTTP call runs off the game thread; NextFrame brings the result back before any game
        // state is touched.
        _ = Task.Run(async () =>
        {
            Answer? answer = null;
            try
            {
                var form = new Dictionary<string, string> { ["player"] = id.ToString(), ["ref"] = reference, ["types"] = types };
                if (code != null) form["code"] = code;
                // Without a code the request goes to the "claim" route, with a code to
                // "claim-code".
                using var request = new HttpRequestMessage(HttpMethod.Post, Config.Url.TrimEnd('/') + "/index.php?r=api/v1/" + (code == null ? "claim" : "claim-code"))
                { Content = new FormUrlEncodedContent(form) };
                request.Headers.Add("X-Api-Key", Config.ApiKey);
                using var response = await Http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                    answer = JsonSerializer.Deserialize<Answer>(await response.Content.ReadAsStringAsync());
                else
                    Console.WriteLine($"[VoteScript] answer {(int)response.StatusCode}");
            }
            catch (Exception error) { Console.WriteLine("[VoteScript] " + error.Message); }
            // Finish is scheduled even when the answer is null, so the busy entry is cleared after
            // every attempt.
            Server.NextFrame(() => Finish(id, userId, slot, reference, answer));
        });
    }

    private void Finish(ulong id, int userId, string slot, string reference, Answer? answer)
    {
        busy.TryRemove(id, out _);
        var player = Utilities.GetPlayerFromSteamId(id);
        if (player == null || !player.IsValid) return;
        if (answer == null) { player.PrintToChat("Votes cannot be checked right now. Try again in a minute."); return; }
        // If the stored reference was removed or replaced in the meantime, this answer is dropped
        // and nothing is given.
        if (!stored.Refs.TryGetValue(slot, out var current) || current != reference) return;
        var items = answer.items ?? new List<Item>();
        // teleport needs alive, so it comes when the player types again
        if (answer.ok && items.Any(i => Kind(i.key) == "teleport") && !player.PawnIsAlive)
        { player.PrintToChat("Your vote reward teleports you. Type the command again when you are alive."); return; }
        // Every return above keeps the reference, so a retry reuses it; from here on it is gone
        // and the next claim gets a new one.
        stored.Refs.Remove(slot);
        Keep();

        if (!answer.ok) { player.PrintToChat(answer.error ?? "This code cannot be used."); return; }
        // Example: votes 0, no items and held 2 gives the "stays waiting" message; held 0 gives
        // "no votes".
        if (answer.votes == 0 && items.Count == 0) { player.PrintToChat(answer.held > 0 ? "Your vote reward cannot be given on this server yet. It stays waiting." : "You have no votes to claim."); return; }
        // teleport last
        foreach (var item in items.OrderBy(i => Kind(i.key) == "teleport" ? 1 : 0))
            try { Give(player, id, userId, item); }
            catch (Exception error) { Console.WriteLine($"[VoteScript] {id} did not get {item.key} x{item.amount}: {error.Message}"); }

        // This is printed even when some items threw and were only logged.
        player.PrintToChat($"Thank you for voting! Rewards for {answer.votes} vote(s).");
    }

    // the part of a key before the "/", "item" when there is none or it is unknown
    private static string Kind(string key) { var i = key.IndexOf('/'); return i > 0 && Known.Contains(key[..i]) ? key[..i] : "item"; }

    // group or permission, not one that gives power
    private static bool Harmless(string group) => Regex.IsMatch(group, @"^[#@][A-Za-z0-9_]+/[A-Za-z0-9_-]+$") && !Regex.IsMatch(group, @"/(root|admin|rcon|cheats|config|ban|kick|unban|slay|generic|superadmin)$", RegexOptions.IgnoreCase);

    // this map's name and place
    private static string? Place(string key) => Regex.IsMatch(key, @"^teleport/[A-Za-z0-9_-]{1,40}$") ? Server.MapName + "/" + key.Substring(9) : null;

    private List<string> Types()
    {
        var types = new List<string>();
        foreach (var key in Config.Commands.Keys)
        {
            if (Kind(key) == "item") { if (!types.Contains("item")) types.Add("item"); }     // any item
            else if (!key.EndsWith("/*")) types.Add(key);
            else if (Kind(key) is not ("group" or "permission" or "spell")) types.Add(key[..^2]);
        }
        // Groups that fail Harmless are never offered.
        foreach (var group in Config.Groups)
            if (Harmless(group.Value))
            { types.Add("vip/" + group.Key); types.Add("group/" + group.Key); }
        foreach (var place in Config.Places.Keys)
            if (place.StartsWith(Server.MapName + "/")) types.Add("teleport/" + place.Substring(Server.MapName.Length + 1));
        return types;
    }

    private void Give(CCSPlayerController player, ulong id, int userId, Item item)
    {
        // Items with an amount below 1, or a key longer than 100 characters or using other
        // characters, are logged and skipped.
        if (item.amount < 1 || !Regex.IsMatch(item.key, @"^[A-Za-z0-9_.:,/-]{1,100}$")) { Console.WriteLine("[VoteScript] refused reward key " + item.key); return; }
        var kind = Kind(item.key);
        var parts = item.key.Split('/');

        // vip and group, time added so the days left can never go down
        if ((kind == "vip" || kind == "group") && parts.Length == 2 && Config.Groups.TryGetValue(parts[1], out var group) && Harmless(group))
        {
            var slot = id + "|" + parts[1];
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The new end time starts from whichever is later, now or the current end. Example:
            // with 2 days left and amount 3, 5 days remain. With an expired entry, 3 days from
            // now. An amount of 500 with MaxDays 365 adds only 365 days.
            stored.Until[slot] = Math.Max(now, stored.Until.GetValueOrDefault(slot)) + Math.Min(item.amount, Config.MaxDays) * 86400;
            Keep();
            // Applies the group at once instead of waiting for the next timer tick.
            Groups(id);
            return;
        }

        if (kind == "teleport" && Place(item.key) is { } place && Config.Places.TryGetValue(place, out var pos) && pos.Length == 3)
        {
            player.PlayerPawn.Value!.Teleport(new Vector(pos[0], pos[1], pos[2]), null, new Vector(0, 0, 0));
            return;
        }

        // the key's own line first, then the kind/* line
        if (!Config.Commands.TryGetValue(item.key, out var commands)
            && (kind == "item" || kind is "group" or "permission" or "spell" || !Config.Commands.TryGetValue(kind + "/*", out commands)))
        { Console.WriteLine($"[VoteScript] nothing here gives {item.key}; {id} did not get it"); return; }

        // Example: "run/foo/bar" gives arg "foo" and arg2 "bar"; an "item" key such as "credits"
        // leaves both empty.
        var arg = kind == "item" ? "" : parts[1];
        var arg2 = kind != "item" && parts.Length > 2 ? parts[2] : "";
        // The amount for time-based kinds is capped at MaxDays; other kinds pass it through
        // unchanged.
        var sent = kind is "vip" or "group" or "permission" or "title" or "unlock" or "until" ? Math.Min(item.amount, Config.MaxDays) : item.amount;
        foreach (var line in commands)
            Server.ExecuteCommand(line.Replace("{steamid}", id.ToString()).Replace("{userid}", "#" + userId).Replace("{amount}", sent.ToString())
                .Replace("{key}", item.key).Replace("{arg2}", arg2).Replace("{arg}", arg));
    }

    /// <summary>
    /// Adds each configured group whose end time is still ahead and removes any that has passed.
    /// Values starting with '#' are admin groups; the others are treated as permissions.
    /// </summary>
    private void Groups(ulong id)
    {
        var sid = new SteamID(id);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var entry in Config.Groups)
        {
            var slot = id + "|" + entry.Key;
            // Groups with no stored end time for this player, or that fail Harmless, are left
            // untouched.
            if (!stored.Until.TryGetValue(slot, out var until) || !Harmless(entry.Value)) continue;
            if (until > now)
            {
                if (entry.Value[0] == '#') AdminManager.AddPlayerToGroup(sid, entry.Value);
                else AdminManager.AddPlayerPermissions(sid, entry.Value);
            }
            else
            {
                if (entry.Value[0] == '#') AdminManager.RemovePlayerFromGroup(sid, true, entry.Value);
                else AdminManager.RemovePlayerPermissions(sid, entry.Value);
                // The expired entry is deleted and saved, so later passes skip it.
                stored.Until.Remove(slot);
                Keep();
            }
        }
    }

    private sealed record Item(string key, string name, long amount);
    /// <summary>
    /// Property names match the API's JSON; held defaults to 0 when the API leaves it out.
    /// </summary>
    private sealed record Answer(bool ok, string? error, int votes, List<Item>? items, int held = 0);

    /// <summary>
    /// Persisted data. Refs maps "steamid|code" to a pending reference, and Until maps
    /// "steamid|group" to an end time in Unix seconds.
    /// </summary>
    private sealed class Stored
    {
        public Dictionary<string, string> Refs { get; set; } = new();
        public Dictionary<string, long> Until { get; set; } = new();
    }
}
