// Stand-in for the update server that CalbeTor.ServerAPIManagement.ServerRequestsManager talks to
// (base address in BRIMETO_UPDATE_SERVER). Serves GET applications/, versions/ (?application=<identifier>),
// platforms/, architectures/ and POST versions/ from a JSON data file holding those four lists.
// Usage: UpdateServer <http://127.0.0.1:PORT/> <data.json>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: UpdateServer <http://127.0.0.1:PORT/> <data.json>");
    return 2;
}

var prefix = args[0].EndsWith('/') ? args[0] : args[0] + "/";
var dataFile = args[1];
var basePath = new Uri(prefix).AbsolutePath;
string[] lists = { "applications", "versions", "platforms", "architectures" };

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

while (true)
{
    var context = listener.GetContext();
    try
    {
        var (status, body) = Handle(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
    catch (Exception ex)
    {
        // A broken data file or a client gone mid-answer ends only this request.
        Console.Error.WriteLine(ex.Message);
        context.Response.Abort();
    }
}

(int, JsonNode) Handle(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    var name = path.StartsWith(basePath) ? path[basePath.Length..].Trim('/') : null;
    if (name == null || !lists.Contains(name))
        return (404, new JsonObject { ["detail"] = "Not found." });

    // Read on every request, so edits to the file show at once and a POST keeps the rest of it.
    var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
    var list = data[name] as JsonArray ?? new JsonArray();

    if (request.HttpMethod == "GET")
    {
        var application = request.QueryString["application"];
        if (name != "versions" || application == null)
            return (200, list.DeepClone());
        // Same field the client joins on: a version's "application" is its app's "identifier".
        return (200, new JsonArray(list.Where(v => SameId(v?["application"]?.ToString(), application))
            .Select(v => v!.DeepClone()).ToArray()));
    }

    if (request.HttpMethod != "POST" || name != "versions")
        return (405, new JsonObject { ["detail"] = $"Method \"{request.HttpMethod}\" not allowed." });

    JsonObject version;
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        version = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? throw new FormatException("not an object");
    }
    catch (Exception ex)
    {
        return (400, new JsonObject { ["detail"] = ex.Message });
    }

    // AppVersionPostRequest sends the version parts as strings and platform/architecture as any
    // value; they are stored in the shape VersionResponse reads: numbers and strings.
    foreach (var part in new[] { "major", "minor", "build", "patch" })
        if (int.TryParse(version[part]?.ToString(), out var number))
            version[part] = number;
    foreach (var key in new[] { "platform", "architecture" })
        if (version[key] is JsonValue value)
            version[key] = value.ToString();

    version["id"] = list.Select(v => (int?)v?["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;
    list.Add(version);
    data["versions"] = list;
    File.WriteAllText(dataFile, data.ToJsonString(new() { WriteIndented = true }));
    return (201, version.DeepClone());
}

static bool SameId(string? a, string b) =>
    Guid.TryParse(a, out var x) && Guid.TryParse(b, out var y) ? x == y : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
