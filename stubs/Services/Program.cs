// Stand-in for the web services the code in src/ calls. Kestrel on 127.0.0.1:443 with TLS; answers by path alone
// (the Host header is ignored), from files: the store folder first (SERVICES_STORE: tests' files and uploads),
// then the data folder (SERVICES_DATA, default stubs/Services/data). stubs/Services/setup.sh starts it.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

string Env(string name, string def) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(v) ? def : v; }
var dataDir = Path.GetFullPath(Env("SERVICES_DATA", Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data")));
var storeDir = Path.GetFullPath(Env("SERVICES_STORE", Path.Combine(Path.GetTempPath(), "services-store")));
var cert = X509Certificate2.CreateFromPemFile(Env("SERVICES_CERT", "server.crt"), Env("SERVICES_KEY", "server.key"));
Directory.CreateDirectory(storeDir);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
var app = builder.Build();
var types = new FileExtensionContentTypeProvider();

// one log line per request
app.Use(async (ctx, next) => {
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

// A name that stays one plain path segment (no separators, no "." or "..").
bool Safe(string s) => !string.IsNullOrEmpty(s) && s != "." && s != ".." && s.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
// The file at a relative path: the store's copy wins over the data folder's; null when neither has it.
string Find(params string[] rel) {
    foreach (var root in new[] { storeDir, dataDir }) {
        var f = Path.Combine(new[] { root }.Concat(rel).ToArray());
        if (File.Exists(f)) return f;
    }
    return null;
}
IResult Serve(string file, string type = null) {
    if (file == null) return Missing("not found");
    if (type == null && !types.TryGetContentType(file, out type)) type = "application/octet-stream";
    return Results.File(file, type);
}
// Keys listed one a line in a data file (store first); blank lines and # comments are skipped.
bool KeyOk(HttpRequest req, string header, string list) {
    string key = req.Headers[header].ToString().Trim(), file = Find(list);
    return key != "" && file != null && File.ReadAllLines(file).Select(l => l.Trim()).Any(l => l != "" && !l.StartsWith('#') && l == key);
}
IResult Missing(string what = "not found") => Results.Text(what, statusCode: 404);
IResult NoKey(string header) => Results.Text(header + " missing or not accepted", statusCode: 401);

// Replay by code (protocol in README): the bytes of replays/<code>.bin, the recording id from replays/<code>.id.
app.MapGet("/demo_receiver", (HttpContext ctx, string code) => {
    code = (code ?? "").Trim();
    if (!Safe(code) || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.')) return Results.Text("bad code", statusCode: 400);
    var file = Find("replays", code + ".bin");
    if (file == null) return Missing("replay not found");
    var idFile = Find("replays", code + ".id");
    if (idFile != null) ctx.Response.Headers["X-Recording-Id"] = File.ReadAllText(idFile).Trim();
    return Results.File(file, "application/octet-stream");
});

// Match stats by code: stats/<code>.json, 404 when the code has none.
app.MapGet("/api/stats/by-code", (string c) => Safe(c) ? Serve(Find("stats", c + ".json"), "application/json") : Missing("no stats"));

// Items: the worn mesh, its materials and textures under items/<key>/, shirts under jerseys/; the mod key is checked first.
app.MapGet("/sc/wobj/{key}", (HttpRequest req, string key) =>
    !KeyOk(req, "x-mod-key", "modkeys.txt") ? NoKey("x-mod-key") : Safe(key) ? Serve(Find("items", key, "worn.obj"), "text/plain") : Missing());
app.MapGet("/sc/mtl/{key}", (HttpRequest req, string key) =>
    !KeyOk(req, "x-mod-key", "modkeys.txt") ? NoKey("x-mod-key") : Safe(key) ? Serve(Find("items", key, "item.mtl"), "text/plain") : Missing());
app.MapGet("/sc/texpng/{key}/{name}", (HttpRequest req, string key, string name) =>
    !KeyOk(req, "x-mod-key", "modkeys.txt") ? NoKey("x-mod-key") : Safe(key) && Safe(name) ? Serve(Find("items", key, name)) : Missing());
app.MapGet("/sc/jersey/{file}", (HttpRequest req, string file) =>
    !KeyOk(req, "x-mod-key", "modkeys.txt") ? NoKey("x-mod-key") : Safe(file) ? Serve(Find("jerseys", file)) : Missing());

// Custom arena data by its public key: arenas/<publicKey>.json.
app.MapGet("/request_arena_2.php", (string publicKey) => Safe(publicKey) ? Serve(Find("arenas", publicKey + ".json"), "application/json") : Missing());

// Version files: the version document (api/version) and the download site's versions.json share versions.json.
app.MapGet("/api/version", () => Serve(Find("versions.json"), "application/json"));
app.MapGet("/versions.json", () => Serve(Find("versions.json"), "application/json"));
app.MapGet("/version.txt", () => Serve(Find("version.txt"), "text/plain"));

// Badge names: badges.json, a JSON array of {id, t, s}.
app.MapGet("/api/viewer/badges", () => Serve(Find("badges.json"), "application/json"));

// Avatars: s<id>.png is avatars/<id>.png.
app.MapGet("/avatar/avatar-pics/{file}", (string file) =>
    file.Length > 5 && file.StartsWith('s') && file.EndsWith(".png") && Safe(file) ? Serve(Find("avatars", file[1..])) : Missing());

// The board image (or video) by the SHA-256 of its bytes: any file under board/ whose hash is h.
app.MapGet("/api/v/board", (string h) => {
    h = (h ?? "").ToLowerInvariant();
    if (h.Length != 64) return Missing();
    foreach (var root in new[] { storeDir, dataDir }) {
        var dir = Path.Combine(root, "board");
        if (!Directory.Exists(dir)) continue;
        foreach (var f in Directory.GetFiles(dir)) {
            using var fs = File.OpenRead(f);
            if (Convert.ToHexStringLower(SHA256.HashData(fs)) == h) return Serve(f);
        }
    }
    return Missing("no board with that hash");
});

// The remote state is signed with a key nobody here has: no state is given, so the check stays in force.
app.MapGet("/api/v/state", () => Results.Text("no signed state available", statusCode: 503));

// The clip queue: the jobs in clips-queue.json (a JSON array) that have no uploaded video yet, only those for the
// given codes when codes= is set (separated by commas, spaces or '+'). Needs the admin key.
app.MapGet("/api/clips-queue", (HttpRequest req, string codes) => {
    if (!KeyOk(req, "x-admin-key", "adminkeys.txt")) return NoKey("x-admin-key");
    var file = Find("clips-queue.json");
    var all = file == null ? new JsonArray() : JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? new JsonArray();
    var want = (codes ?? "").Split(new[] { ',', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    string S(JsonNode j, string k) => j?[k]?.ToString() ?? "";
    var left = new JsonArray();
    foreach (var j in all) {
        string game = S(j, "game"), key = S(j, "key");
        if (want.Count > 0 && !want.Contains(S(j, "code"))) continue;
        if (Safe(game) && Safe(key) && File.Exists(Path.Combine(storeDir, "clips", game, key + ".mp4"))) continue;
        left.Add(j?.DeepClone());
    }
    return Results.Text(left.ToJsonString(), "application/json");
});

// Clip uploads (admin key): the video to store/clips/<game>/<key>.mp4, the scorer portrait to <key>.scorer.png.
async Task<IResult> Upload(HttpRequest req, string game, string key, string ext) {
    if (!KeyOk(req, "x-admin-key", "adminkeys.txt")) return NoKey("x-admin-key");
    if (!Safe(game) || !Safe(key)) return Results.Text("bad game or key", statusCode: 400);
    var dir = Path.Combine(storeDir, "clips", game);
    Directory.CreateDirectory(dir);
    var dest = Path.Combine(dir, key + ext);
    using (var fs = File.Create(dest + ".part")) await req.Body.CopyToAsync(fs);
    File.Move(dest + ".part", dest, true);
    return Results.Text("stored " + new FileInfo(dest).Length + " bytes");
}
app.MapPut("/api/clips/{game}/{key}", (HttpRequest req, string game, string key) => Upload(req, game, key, ".mp4"));
app.MapPut("/api/clips/{game}/{key}/scorer.png", (HttpRequest req, string game, string key) => Upload(req, game, key, ".scorer.png"));

Console.WriteLine($"services stand-in: https://127.0.0.1:443, data {dataDir}, store {storeDir}");
app.Run();
