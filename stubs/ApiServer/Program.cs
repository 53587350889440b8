// Stand-in for the DravaVia server (https://www.api-server.example/api/ and its websocket), a
// sign-in service that commands its clients. It keeps in memory what clients send and hands it
// back; it is no rebuild of the real service.
// Arguments: --cert F --key F --user NAME --password PW [--addons ID,ID] [--data DIR] [--ping SECONDS]
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;
var dataDir = Path.GetFullPath(Option("data", Path.Combine(AppContext.BaseDirectory, "data")));
Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));
var logFile = Path.Combine(dataDir, "requests.log");
var host = "www.api-server.example";
var user = Option("user", "demo");
var password = Option("password", "demo");
var knownAddons = Option("addons", "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
var pingInterval = TimeSpan.FromSeconds(int.Parse(Option("ping", "20")));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Option("ip", "127.0.0.1")), int.Parse(Option("port", "443")), l =>
    l.UseHttps(X509Certificate2.CreateFromPemFile(Option("cert", "cert.pem"), Option("key", "key.pem")))));
var app = builder.Build();
app.UseWebSockets();

var state = new State();
var gate = new object();

void Log(string line) { lock (logFile) File.AppendAllText(logFile, DateTime.Now.ToString("s") + " " + line + Environment.NewLine); }
JsonObject Ok(JsonObject o = null) { o ??= new JsonObject(); o["state"] = "ok"; return o; }
JsonObject Err(string code, string msg = "") => new JsonObject { ["state"] = "err", ["code"] = code, ["msg"] = msg == "" ? code.ToLower() : msg };
string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

JsonObject Page(List<JsonObject> all, Dictionary<string, string> f)
{
    int rows = Math.Max(1, int.TryParse(f.GetValueOrDefault("items"), out var r) ? r : 20);
    int pages = Math.Max(1, (all.Count + rows - 1) / rows);
    int page = Math.Clamp(int.TryParse(f.GetValueOrDefault("page"), out var p) ? p : 1, 1, pages);
    var items = new JsonArray(all.Skip((page - 1) * rows).Take(rows).Select(i => (JsonNode)i.DeepClone()).ToArray());
    return Ok(new JsonObject
    {
        ["items"] = items,
        ["paging"] = new JsonObject { ["current_page"] = page, ["offset"] = (page - 1) * rows, ["rows_per_page"] = rows, ["total_pages"] = pages, ["total_rows"] = all.Count }
    });
}

List<WebSocket> AccountSockets(string account)
{
    lock (gate) return state.Sockets.Where(s => s.Account == account).Select(s => s.Socket).ToList();
}

async Task Push(string account, string type, JsonObject data)
{
    var sockets = AccountSockets(account);
    var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["data"] = data }.ToJsonString());
    foreach (var socket in sockets)
    {
        try { await Send(socket, bytes); } catch { }
    }
    Log("push " + account + " " + type + " " + data.ToJsonString());
}

Task CallUpdated(string account, JsonObject call) =>
    Push(account, "CALL_UPDATED", new JsonObject { ["call"] = call.DeepClone(), ["state"] = ((int)call["state"]) switch { 0 => "Ringing", 1 => "Connected", _ => "Disconnected" } });

JsonObject Settings(string category, string id)
{
    var key = category + "/" + id;
    if (!state.Settings.TryGetValue(key, out var s)) state.Settings[key] = s = new JsonObject();
    return s;
}

(string client, string account) Caller(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Basic ")) return (null, null);
    var pair = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])).Split(':');
    lock (gate)
        return state.Clients.TryGetValue(pair[0], out var c) && c.Session == pair[1] && pair[1] != "" ? (pair[0], c.Account) : (pair[0], null);
}

JsonObject NewClient(string account, Dictionary<string, string> f)
{
    var key = NewId("ck");
    state.Clients[key] = new Client { Account = account, Device = NewId("dev"), Name = f.GetValueOrDefault("machine_name", "") };
    return Ok(new JsonObject { ["key"] = key, ["account_uid"] = account, ["device_uid"] = state.Clients[key].Device });
}

JsonObject FindCall(string account, string uid) =>
    state.Calls.FirstOrDefault(c => (string)c["account"] == account && ((string)c["uid"] == uid || (string)c["caller"] == uid || (string)c["called"] == uid));

// A note is unseen until it has a "seen" date.
List<JsonObject> Notes(string account, bool onlyUnseen) =>
    state.Notes.Where(n => (string)n["account"] == account && (!onlyUnseen || string.IsNullOrEmpty(n["seen"]?.ToString()))).Select(Public).ToList();

JsonObject Public(JsonObject o)
{
    var copy = (JsonObject)o.DeepClone();
    copy.Remove("account");
    return copy;
}

app.MapPost("/api/{**path}", async (HttpContext ctx, string path) =>
{
    path = path.TrimEnd('/');
    var f = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    IFormFile upload = null;
    if (ctx.Request.HasFormContentType)
    {
        var form = await ctx.Request.ReadFormAsync();
        foreach (var kv in form) f[kv.Key] = kv.Value.ToString();
        upload = form.Files.FirstOrDefault();
    }
    Log("POST " + path + " " + string.Join("&", f.Select(kv => kv.Key + "=" + (kv.Key == "password" ? "***" : kv.Value))));
    var (clientKey, account) = Caller(ctx.Request);
    JsonObject answer;
    lock (gate) answer = Handle(path, f, clientKey, account, upload);
    return Results.Text(answer.ToJsonString(), "application/json");
});

JsonObject SourceWithSettings(JsonObject source)
{
    var result = Public(source);
    result["settings"] = Settings("sources", (string)source["uid"]).DeepClone();
    return result;
}

JsonObject Handle(string path, Dictionary<string, string> f, string clientKey, string account, IFormFile upload)
{
    string F(string name) => f.GetValueOrDefault(name, "");
    switch (path)
    {
        case "auth/register":
            return F("account_uid") == "" ? Err("ACCOUNTNOTFOUND") : NewClient(F("account_uid"), f);
        case "auth/login":
            return F("username") == user && F("password") == password ? NewClient("acc-" + user, f) : Err("INVALIDCREDS");
        case "auth/startSession":
        {
            if (!state.Clients.TryGetValue(F("client_key"), out var c)) return Err("UNKNOWNCLIENT");
            c.Session = NewId("sk");
            return Ok(new JsonObject { ["session_key"] = c.Session, ["call_ping_time"] = 30, ["user_uid"] = "u-" + c.Account, ["user_name"] = user, ["user_email"] = user + "@api-server.example", ["device_uid"] = c.Device });
        }
        case "strings/getstrings":
        {
            var language = F("language_code");
            if (!state.Strings.TryGetValue(language, out var strings)) state.Strings[language] = strings = new Dictionary<string, string>();
            for (int i = 0; f.ContainsKey($"names[{i}]"); i++)
                strings.TryAdd(F($"names[{i}]"), F($"values[{i}]"));
            return Ok(new JsonObject { ["items"] = new JsonArray(strings.Select(s => (JsonNode)new JsonObject { ["name"] = s.Key, ["value"] = s.Value }).ToArray()) });
        }
        case "auth/connect":
        {
            var token = NewId("ct");
            state.PendingConnects[token] = F("client_key");
            Log($"auth_url https://{host}/connect/{token}/approve");
            return Ok(new JsonObject { ["socket_url"] = $"wss://{host}/connect/{token}", ["auth_url"] = $"https://{host}/connect/{token}/approve" });
        }
    }

    if (account == null) return Err("UNKNOWNCLIENT");
    var calls = state.Calls.Where(c => (string)c["account"] == account).ToList();
    switch (path)
    {
        case "auth/uninstall":
            state.Clients.Remove(clientKey);
            return Ok();
        case "auth/ping":
            return Ok(new JsonObject { ["versions"] = new JsonObject { ["client"] = "1.0.0.0" }, ["md5"] = new JsonObject() });
        case "auth/createShortUrl":
        {
            var id = NewId("s");
            state.ShortUrls[id] = F("target");
            return Ok(new JsonObject { ["url"] = $"https://{host}/s/{id}" });
        }
        case "auth/reportlogs":
        case "contacts/setimage":
        {
            if (upload == null) return Err("INSUFFICIENT_DATA");
            var name = path == "contacts/setimage" ? "contact_" + F("uid") + ".png" : DateTime.Now.Ticks + "_" + Path.GetFileName(upload.FileName);
            using (var file = File.Create(Path.Combine(dataDir, "uploads", name))) upload.CopyTo(file);
            return Ok(new JsonObject { ["file"] = name, ["size"] = upload.Length });
        }
        case "settings/get":
            return Ok(new JsonObject { ["settings"] = Settings("settings", clientKey).DeepClone() });
        case "settings/set":
            Settings("settings", clientKey)[F("name")] = F("value");
            return Ok();
        case "sources/set":
        case "addons/set":
        {
            var category = path.Split('/')[0];
            Settings(category, category == "sources" ? F("uid") : account + "/" + F("identifier"))[F("name")] = F("value");
            return Ok();
        }
        case "sources/items":
            return Page(state.Sources.Where(s => (string)s["account"] == account).Select(SourceWithSettings).ToList(), f);
        case "sources/add":
        {
            var source = state.Sources.FirstOrDefault(s => (string)s["account"] == account && (string)s["identifier"] == F("identifier") && (string)s["original_name"] == F("label"));
            if (source == null)
            {
                var uid = NewId("src");
                Settings("sources", uid)["enabled"] = 1;
                source = new JsonObject { ["account"] = account, ["uid"] = uid, ["identifier"] = F("identifier"), ["label"] = F("label"), ["original_name"] = F("label"), ["numbers"] = F("numbers"), ["addon_identifier"] = F("addon_identifier") };
                state.Sources.Add(source);
            }
            return Ok(SourceWithSettings(source));
        }
        case "sources/setIdentifier":
        case "sources/setSettings":
        {
            var source = state.Sources.FirstOrDefault(s => (string)s["account"] == account && (string)s["uid"] == F("uid"));
            if (source == null) return Err("SOURCENOTFOUND");
            if (path == "sources/setIdentifier") source["identifier"] = F("new_identifier");
            foreach (var kv in f.Where(kv => kv.Key.StartsWith("settings[")))
                Settings("sources", F("uid"))[kv.Key[9..^1]] = kv.Value;
            return Ok();
        }
        case "sources/startCall":
        {
            if (F("number") == "") return Err("INVALIDNUMBER");
            var call = new JsonObject { ["account"] = account, ["uid"] = NewId("call"), ["identifier"] = NewId("dial"), ["caller"] = "", ["called"] = F("number"), ["source"] = F("uid"), ["state"] = 0, ["direction"] = 1, ["metadata"] = F("metadata") };
            foreach (var kv in f.Where(kv => kv.Key.StartsWith("metadata[")))
                call[kv.Key] = kv.Value;
            state.Calls.Add(call);
            _ = CallUpdated(account, Public(call));
            return Ok(Public(call));
        }
        case "calls/items":
            return Page(calls.Select(Public).ToList(), f);
        case "calls/report":
        case "calls/import":
        {
            var call = calls.FirstOrDefault(c => (string)c["identifier"] == F("call_identifier"));
            var callState = path == "calls/import" ? 2 : int.TryParse(F("state"), out var s) ? s : 0;
            if (call != null && (int)call["state"] == callState) return Ok(new JsonObject { ["duplicate"] = 1 });
            if (call == null)
            {
                call = new JsonObject { ["account"] = account, ["uid"] = NewId("call"), ["identifier"] = F("call_identifier") };
                state.Calls.Add(call);
            }
            foreach (var name in new[] { "caller", "called", "direction", "source_identifier", "addon_identifier", "calldate", "duration" })
                if (f.ContainsKey(name)) call[name] = F(name);
            call["state"] = callState;
            if (path == "calls/report") _ = CallUpdated(account, Public(call));
            return Ok(Public(call));
        }
        case "calls/ping":
            return calls.Any(c => (string)c["identifier"] == F("call_identifier")) ? Ok() : Err("CALLNOTFOUND");
        case "calls/accept":
        case "calls/decline":
        case "calls/forward":
        {
            var call = FindCall(account, F("uid"));
            if (call == null) return Err("CALLNOTFOUND");
            if (path == "calls/forward") call["forwarded_to"] = F("target");
            else call["state"] = path == "calls/accept" ? 1 : 2;
            _ = CallUpdated(account, Public(call));
            return Ok(Public(call));
        }
        case "calls/get":
        case "calls/setmetadata":
        {
            var call = FindCall(account, F("uid"));
            if (call == null) return Err("CALLNOTFOUND");
            foreach (var kv in f.Where(kv => kv.Key.StartsWith("data[")))
                call["metadata_" + kv.Key[5..^1]] = kv.Value;
            return Ok(Public(call));
        }
        case "contacts/items":
            return Page(state.Contacts.Where(c => (string)c["account"] == account).Select(Public).ToList(), f);
        case "contacts/import":
        {
            var contact = new JsonObject { ["account"] = account, ["uid"] = F("contact_id") != "" ? F("contact_id") : NewId("con"), ["numbers"] = new JsonArray() };
            foreach (var name in new[] { "origin", "name", "company", "address1", "address2", "zip", "city", "country", "description" })
                contact[name] = F(name);
            if (F("number") != "") ((JsonArray)contact["numbers"]).Add(new JsonObject { ["number"] = F("number"), ["role"] = F("number_role") });
            state.Contacts.RemoveAll(c => (string)c["account"] == account && (string)c["uid"] == (string)contact["uid"]);
            state.Contacts.Add(contact);
            return Ok(Public(contact));
        }
        case "contacts/getNumbers":
        case "contacts/assignNumber":
        case "contacts/addmetadata":
        {
            var contact = state.Contacts.FirstOrDefault(c => (string)c["account"] == account && (string)c["uid"] == F("uid"));
            if (contact == null) return Err("CONTACTNOTFOUND");
            var numbers = (JsonArray)contact["numbers"];
            if (path == "contacts/getNumbers") return Ok(new JsonObject { ["items"] = numbers.DeepClone() });
            if (path == "contacts/addmetadata")
            {
                var metadata = (contact["metadata"] ??= new JsonObject()).AsObject();
                var category = (metadata[F("category")] ??= new JsonObject()).AsObject();
                foreach (var kv in f.Where(kv => kv.Key.StartsWith("data[")))
                    category[kv.Key[5..^1]] = kv.Value;
                return Ok();
            }
            var number = new JsonObject { ["number"] = F("number"), ["role"] = F("role") };
            numbers.Add(number);
            return Ok((JsonObject)number.DeepClone());
        }
        case "numbers/info":
        case "numbers/getContacts":
        {
            var digits = new string(F("number").Where(char.IsDigit).ToArray());
            var contacts = state.Contacts.Where(c => (string)c["account"] == account && ((JsonArray)c["numbers"]).Any(n => new string(((string)n["number"]).Where(char.IsDigit).ToArray()) == digits)).Select(c => (JsonNode)Public(c)).ToArray();
            if (path == "numbers/getContacts") return Ok(new JsonObject { ["items"] = new JsonArray(contacts) });
            return Ok(new JsonObject { ["number"] = F("number"), ["details"] = new JsonObject { ["country_code"] = F("country"), ["international"] = F("number") }, ["contacts"] = new JsonArray(contacts) });
        }
        case "notes/items":
            return Page(Notes(account, false), f);
        case "notes/unseen":
            return Page(Notes(account, true), f);
        case "notes/notifications":
            return Ok(new JsonObject { ["notes"] = new JsonArray(Notes(account, true).ToArray<JsonNode>()), ["todos"] = new JsonArray(state.Todos.Where(t => (string)t["account"] == account).Select(Public).ToArray<JsonNode>()) });
        case "addons/items":
            return Page(knownAddons.Select(id => new JsonObject { ["identifier"] = id, ["avatar"] = $"https://{host}/api/downloads/getAddonAvatar?identifier={id}" }).ToList(), f);
        case "addons/get":
            if (!knownAddons.Contains(F("identifier"))) return Err("NOTFOUND");
            return Ok(new JsonObject { ["settings"] = Settings("addons", account + "/" + F("identifier")).DeepClone(), ["version"] = "1.0.0.0" });
        case "messages/add":
            state.Messages[F("type") + "_" + F("role")] = new JsonObject(f.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value)));
            return Ok();
        case "messages/resolve":
            return state.Messages.Remove(F("type") + "_" + F("role")) ? Ok() : Err("MESSAGENOTFOUND");
        case "addons/startClientSync":
        case "numbers/setLookupData":
            return Ok();
    }
    return Err("NOTFOUND", "unknown endpoint " + path);
}

// Downloads: a small file each (an uploaded contact image where there is one).
app.MapGet("/api/downloads/{name}", (string name, HttpRequest request) =>
{
    Log("GET downloads/" + name + request.QueryString);
    return Results.Bytes(Encoding.UTF8.GetBytes(name + " " + request.Query["uid"] + request.Query["identifier"] + "\n"), "application/octet-stream");
});
app.MapGet("/api/contacts/getImage", (string uid) =>
{
    Log("GET contacts/getImage uid=" + uid);
    var file = Path.Combine(dataDir, "uploads", "contact_" + Path.GetFileName(uid) + ".png");
    return File.Exists(file) ? Results.File(file, "image/png") : Results.Bytes(Encoding.UTF8.GetBytes("no image\n"), "image/png");
});

// Pages that the client shows or opens.
app.MapGet("/notify/{**page}", (string page, HttpRequest request) =>
{
    Log("GET notify/" + page + request.QueryString);
    return Results.Content($"<html><body><h1>DravaVia notify/{page}</h1><pre>{WebUtility.HtmlEncode(request.QueryString.ToString())}</pre></body></html>", "text/html");
});
app.MapGet("/s/{id}", (string id) =>
{
    Log("GET s/" + id);
    lock (gate) return state.ShortUrls.TryGetValue(id, out var target) ? Results.Content($"<html><body>{WebUtility.HtmlEncode(target)}</body></html>", "text/html") : Results.NotFound();
});

// Connecting an app: the client waits on /connect/{token}; a GET of the approve page, as a browser
// does it, binds the client to the user's account and tells the waiting socket.
app.Map("/connect/{token}", async (HttpContext ctx, string token) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return;
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    lock (gate) state.ConnectSockets[token] = socket;
    Log("connect socket " + token);
    await Drain(socket);
});
app.MapGet("/connect/{token}/approve", async (string token) =>
{
    WebSocket socket;
    JsonObject result;
    lock (gate)
    {
        if (!state.PendingConnects.Remove(token, out var clientKey)) return Results.NotFound();
        state.ConnectSockets.Remove(token, out socket);
        if (!state.Clients.ContainsKey(clientKey)) clientKey = (string)NewClient("acc-" + user, new Dictionary<string, string>())["key"];
        result = new JsonObject { ["client_uid"] = clientKey, ["account_uid"] = state.Clients[clientKey].Account };
    }
    Log("approve " + token + " " + result.ToJsonString());
    if (socket != null)
        await Send(socket, Encoding.UTF8.GetBytes(result.ToJsonString()));
    return Results.Content("<html><body>DravaVia is connected.</body></html>", "text/html");
});

// The session's websocket: wss://host?{client_key}={session_key}
app.Map("/", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.Content("DravaVia server stand-in", "text/plain");
    var pair = ctx.Request.QueryString.Value.TrimStart('?').Split('=');
    string account;
    lock (gate) account = pair.Length == 2 && state.Clients.TryGetValue(pair[0], out var c) && c.Session == pair[1] ? c.Account : null;
    if (account == null) return Results.Unauthorized();
    // kept alive with websocket pings, which the client answers
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext { KeepAliveInterval = pingInterval, KeepAliveTimeout = pingInterval });
    var entry = (Account: account, Socket: (WebSocket)socket);
    lock (gate) state.Sockets.Add(entry);
    Log("socket open " + account);
    await Drain(socket, async text =>
    {
        Log("socket " + account + " " + text);
        var request = JsonNode.Parse(text)?["request"];
        if (request == null) return;
        var response = new JsonObject { ["response"] = new JsonObject { ["id"] = request["id"]?.DeepClone(), ["state"] = "ok" } };
        await Send(socket, Encoding.UTF8.GetBytes(response.ToJsonString()));
    });
    lock (gate) state.Sockets.Remove(entry);
    Log("socket closed " + account);
    return Results.Empty;
});

// Lets a run make the server push a message to an account's sockets (for ADDON_ACTION and the like).
app.MapPost("/control/push", async (HttpRequest request) =>
{
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject();
    await Push((string)body["account"], (string)body["type"], body["data"]?.DeepClone().AsObject() ?? new JsonObject());
    return Results.Text("{\"state\":\"ok\"}", "application/json");
});

// Lets a run close an account's session sockets, as a server going away does: {"account":...}
app.MapPost("/control/close", async (HttpRequest request) =>
{
    var account = (string)JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())["account"];
    foreach (var socket in AccountSockets(account))
        await Send(socket, null, WebSocketMessageType.Close);
    Log("close " + account);
    return Results.Text("{\"state\":\"ok\"}", "application/json");
});

// Lets a run add a note or a to-do for an account, as the server's users do. The body holds the
// account and the item's fields: {"account":...,"title":...,"body":...} (a to-do: "note", "due_at").
app.MapPost("/control/{kind}", async (HttpRequest request, string kind) =>
{
    if (kind != "note" && kind != "todo") return Results.NotFound();
    var item = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject();
    item["uid"] ??= NewId(kind);
    item["created"] ??= DateTime.Now.ToString("s");
    lock (gate) (kind == "note" ? state.Notes : state.Todos).Add(item);
    Log("add " + kind + " " + item.ToJsonString());
    return Results.Text(Ok(Public(item)).ToJsonString(), "application/json");
});

Log("started");
app.Run();

// One send (or close) at a time on any socket, as WebSocket requires.
static async Task Send(WebSocket socket, byte[] bytes, WebSocketMessageType type = WebSocketMessageType.Text)
{
    await Sending.Lock.WaitAsync();
    try
    {
        if (type == WebSocketMessageType.Close) await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "going away", CancellationToken.None);
        else await socket.SendAsync(bytes, type, true, CancellationToken.None);
    }
    catch (Exception) { }
    finally { Sending.Lock.Release(); }
}

static async Task Drain(WebSocket socket, Func<string, Task> onText = null)
{
    var buffer = new byte[65536];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            if (onText != null && result.MessageType == WebSocketMessageType.Text) await onText(text.ToString());
        }
    }
    catch (WebSocketException) { }
}

static class Sending
{
    public static readonly SemaphoreSlim Lock = new(1);
}

class Client
{
    public string Account, Device, Name, Session = "";
}

class State
{
    public Dictionary<string, Client> Clients = new();
    public Dictionary<string, JsonObject> Settings = new();
    public List<JsonObject> Sources = new(), Calls = new(), Contacts = new(), Notes = new(), Todos = new();
    public Dictionary<string, JsonObject> Messages = new();
    public Dictionary<string, Dictionary<string, string>> Strings = new();
    public Dictionary<string, string> PendingConnects = new(), ShortUrls = new();
    public Dictionary<string, WebSocket> ConnectSockets = new();
    public List<(string Account, WebSocket Socket)> Sockets = new();
}
