using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CounterStrikeSharp.Hosting;
using Xunit;

namespace VoteScript.Tests;

// Drives the plug-in through the CounterStrikeSharp stand-in's host, as the server would, against
// the rewards stand-in on a free loopback port.
public sealed class VoteScriptTests : IDisposable
{
    /// <summary>
    /// Object members without the outer braces; Load adds the Url field and wraps them. The tests
    /// depend on these entries: xp/double with amount 2 must run css_xp #USERID double 2, boss maps
    /// to #css/root and is never granted, de_dust2/mid teleports to 1 2 3, and de_inferno/pit
    /// belongs to another map.
    /// </summary>
    const string Config = """
        "ApiKey": "key",
        "Commands": { "credits": ["css_givecredits {steamid} {amount}"], "xp/*": ["css_xp {userid} {arg} {amount}"] },
        "Groups": { "vip": "#css/vip", "reserved": "@css/reservation", "old": "#css/old", "boss": "#css/root" },
        "Places": { "de_dust2/mid": [1, 2, 3], "de_inferno/pit": [4, 5, 6] }
        """;
    /// <summary>
    /// Incremented once per test instance, so no two tests share a player in the static host lists.
    /// </summary>
    static ulong lastPlayer = 76561198000000000;
    readonly ulong player = ++lastPlayer;
    readonly string root = Directory.CreateTempSubdirectory("votescript").FullName;
    readonly string plugin;
    Process? site;

    public VoteScriptTests()
    {
        plugin = Directory.CreateDirectory(Path.Combine(root, "plugins", "VoteScript")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "VoteScript.dll"), Path.Combine(plugin, "VoteScript.dll"));
    }

    public void Dispose()
    {
        Host.Console($"disconnect {player}");
        site?.Kill();
    }

    /// <summary>
    /// Binding port 0 lets the OS choose an unused port; the listener is stopped so the caller can
    /// bind that port itself.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A port with no listener, so every request the plug-in makes to this URL fails.
    /// </summary>
    static string Nowhere => $"http://127.0.0.1:{FreePort()}";

    string DataFile => Path.Combine(plugin, "votescript-data.json");

    JsonElement Stored(string part) => JsonDocument.Parse(File.ReadAllText(DataFile)).RootElement.GetProperty(part);

    void Load(string url)
    {
        var configs = Directory.CreateDirectory(Path.Combine(root, "configs", "plugins", "VoteScript")).FullName;
        // With $$ the doubled braces interpolate and single braces stay literal JSON.
        File.WriteAllText(Path.Combine(configs, "VoteScript.json"), $$"""{ "Url": "{{url}}", {{Config}} }""");
        Host.LoadPlugins(root);
        Host.Console($"connect {player} Ann");
    }

    // Starts the rewards stand-in with this player's votes and the codes, then the plug-in.
    void Start(string votes = "[]", string codes = "{}")
    {
        var port = FreePort();
        var data = Path.Combine(root, "site.json");
        File.WriteAllText(data, $$"""{ "ApiKey": "key", "Votes": { "{{player}}": {{votes}} }, "Codes": {{codes}} }""");
        site = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "rewards.dll"), $"http://127.0.0.1:{port}/", data])
        { RedirectStandardOutput = true })!;
        // Blocks until the site prints its first line, so it is already listening before the
        // plug-in sends anything.
        site.StandardOutput.ReadLine(); // "listening on ..." once it listens
        Load($"http://127.0.0.1:{port}");
    }

    // Types a console line and runs frames until a chat line is printed.
    string Say(string line)
    {
        var start = Host.Output.Count;
        Host.Console(line);
        // Stops early once any new line starts with "chat"; after 15 seconds it returns whatever
        // was printed.
        Host.Run(15, () => Host.Output.Skip(start).Any(printed => printed.StartsWith("chat")));
        return string.Join("\n", Host.Output.Skip(start));
    }

    string Claim(string code = "") => Say($"{player} css_claimvote {code}");

    [Fact]
    public void Start_logs_an_unreadable_data_file_and_goes_on()
    {
        File.WriteAllText(DataFile, "{ not json");
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Host.Print writes to Console, so output is captured here; the finally block restores it
        // even if Load throws.
        try { Load(Nowhere); }
        finally { Console.SetOut(console); }
        Assert.Contains("[VoteScript] " + DataFile, log.ToString());
        Assert.Contains("loaded VoteScript", log.ToString());
    }

    [Fact]
    public void Timed_groups_are_granted_on_connect_and_removed_once_expired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        File.WriteAllText(DataFile, $$"""
            { "Refs": {}, "Until": { "{{player}}|vip": {{now + 86400}}, "{{player}}|reserved": {{now + 86400}},
              "{{player}}|old": {{now - 1}}, "{{player}}|boss": {{now + 86400}} } }
            """);
        var start = Host.Output.Count;
        Load(Nowhere);
        // With zero seconds, the do-while still makes one pass over queued frames and due timers.
        Host.Run(0);
        var printed = string.Join("\n", Host.Output.Skip(start));
        Assert.Contains($"admin {player} add group #css/vip", printed);
        Assert.Contains($"admin {player} add permission @css/reservation", printed);
        Assert.Contains($"admin {player} remove group #css/old", printed);
        Assert.DoesNotContain("#css/root", printed);
        Assert.False(Stored("Until").TryGetProperty($"{player}|old", out _));
        Assert.True(Stored("Until").TryGetProperty($"{player}|boss", out _));
    }

    [Fact]
    public void Claim_gives_each_reward_then_finds_no_votes()
    {
        Start("""
            [[{ "key": "credits", "amount": 100 }, { "key": "xp/double", "amount": 2 }],
             [{ "key": "vip/vip", "amount": 7 }, { "key": "teleport/mid", "amount": 1 }]]
            """);
        var printed = Claim();
        Assert.Contains($"exec css_givecredits {player} 100", printed);
        Assert.Matches(@"exec css_xp #\d+ double 2", printed);
        Assert.Contains($"admin {player} add group #css/vip", printed);
        Assert.Contains($"teleport {player} 1 2 3", printed);
        Assert.EndsWith("Thank you for voting! Rewards for 2 vote(s).", printed);
        // A vip/vip item with amount 7 should set an expiry seven days from now; a few seconds of
        // test time keep the value just under 7.
        var days = (Stored("Until").GetProperty($"{player}|vip").GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0;
        Assert.InRange(days, 6.99, 7);
        Assert.EndsWith("You have no votes to claim.", Claim());
    }

    [Fact]
    public void Code_gives_its_items_once()
    {
        Start(codes: """{ "WELCOME": [{ "key": "credits", "amount": 50 }] }""");
        Assert.Contains($"exec css_givecredits {player} 50", Claim("WELCOME"));
        Assert.EndsWith("You have already used this code.", Claim("WELCOME"));
    }

    [Fact]
    public void Rewards_this_server_cannot_give_stay_waiting()
    {
        // no outfit/* line, a group that gives power, a place on another map
        Start("""
            [[{ "key": "outfit/red", "amount": 1 }], [{ "key": "vip/boss", "amount": 1 }],
             [{ "key": "teleport/pit", "amount": 1 }]]
            """);
        Assert.EndsWith("It stays waiting.", Claim());
    }

    [Fact]
    public void Site_down_says_so_and_the_next_claim_goes_out_again()
    {
        Load(Nowhere);
        // The first claim is left unanswered because no frames run, so the second claim sees a
        // check already in progress; "wait 0" then pumps frames and delivers the failure.
        Host.Console($"{player} css_claimvote");
        Assert.EndsWith("Your votes are already being checked.", Claim());
        Assert.Contains("cannot be checked right now", Say("wait 0"));
        Assert.Contains("cannot be checked right now", Claim());
    }

    [Fact]
    public void Teleport_waits_for_a_living_player_and_its_ref_survives_a_restart()
    {
        Start("""[[{ "key": "teleport/mid", "amount": 1 }, { "key": "credits", "amount": 5 }]]""");
        Host.Console($"kill {player}");
        var printed = Claim();
        Assert.EndsWith("Type the command again when you are alive.", printed);
        Assert.DoesNotContain("exec", printed);
        // The pending ref is saved under "player|" with an empty code. The site has already
        // removed the vote but replays its stored answer for the same ref, so only the reloaded
        // plug-in reusing this ref can still deliver the items.
        Assert.True(Stored("Refs").TryGetProperty($"{player}|", out _));

        Host.LoadPlugins(root);
        Host.Console($"spawn {player}");
        printed = Claim();
        Assert.Contains($"exec css_givecredits {player} 5", printed);
        Assert.Contains($"teleport {player} 1 2 3", printed);
        Assert.EndsWith("Rewards for 1 vote(s).", printed);
        Assert.EndsWith("You have no votes to claim.", Claim());
    }
}
