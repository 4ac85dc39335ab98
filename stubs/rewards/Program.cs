// Stand-in for the rewards website's API (index.php?r=api/v1/claim and claim-code), which can't be
// reached here. It keeps the API key, pending votes and codes of a JSON data file in memory and
// hands them out as the site would. Usage: rewards http://127.0.0.1:PORT/ DATAFILE
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(args[1]))!;
var answered = new Dictionary<string, string>();   // ref, answer sent for it
var used = new HashSet<string>();                  // player|code
var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("listening on " + args[0]);
while (true)
{
    var context = listener.GetContext();
    var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
    var action = context.Request.QueryString["r"];
    var reference = form["ref"] ?? "";
    string? answer = null;
    if (context.Request.Headers["X-Api-Key"] != data.ApiKey) context.Response.StatusCode = 403;
    else if (action is not ("api/v1/claim" or "api/v1/claim-code")) context.Response.StatusCode = 404;
    else if (!answered.TryGetValue(reference, out answer))
    {
        var player = form["player"] ?? "";
        var types = (form["types"] ?? "").Split(',');
        answer = action == "api/v1/claim" ? Claim(player, types) : ClaimCode(player, form["code"] ?? "", types);
        if (reference != "") answered[reference] = answer;
    }
    if (answer != null) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
    context.Response.Close();
}

// Each pending vote whose items all fit is handed out; the others stay and are counted as held.
string Claim(string player, string[] types)
{
    var votes = data.Votes.GetValueOrDefault(player) ?? new();
    var given = votes.Where(vote => vote.All(item => Fits(item, types))).ToList();
    votes.RemoveAll(given.Contains);
    return Answer(true, null, given.Count, given.SelectMany(vote => vote), votes.Count);
}

// A code is used once per player, and only when all its items fit.
string ClaimCode(string player, string code, string[] types)
{
    if (!data.Codes.TryGetValue(code, out var items)) return Answer(false, "This code does not exist.", 0, [], 0);
    if (used.Contains(player + "|" + code)) return Answer(false, "You have already used this code.", 0, [], 0);
    if (!items.All(item => Fits(item, types))) return Answer(true, null, 0, [], 1);
    used.Add(player + "|" + code);
    return Answer(true, null, 0, items, 0);
}

// types holds the key, its part before the first "/", or "item" for a key with no "/"
static bool Fits(Item item, string[] types) =>
    types.Contains(item.key) || types.Contains(item.key.Split('/')[0]) || (!item.key.Contains('/') && types.Contains("item"));

static string Answer(bool ok, string? error, int votes, IEnumerable<Item> items, int held) =>
    JsonSerializer.Serialize(new { ok, error, votes, items, held });

record Item(string key, string name, long amount);
record Data(string ApiKey, Dictionary<string, List<List<Item>>> Votes, Dictionary<string, List<Item>> Codes);
