// Stand-in for a ServiceNow instance: a small working replacement serving the two calls the connector makes,
// POST /oauth_token.do (password grant) and the incident table API, with users and OAuth clients from users.json.
using System.Text;
using System.Text.Json.Nodes;

var directory = JsonNode.Parse(File.ReadAllText("users.json"))!;
var tokens = new Dictionary<string, JsonNode>();
// Incidents live only in this process's memory and are lost when it stops.
var incidents = new List<JsonNode>();
var app = WebApplication.Create(args);

JsonNode? User(string? name, string? password) =>
    directory["users"]!.AsArray().FirstOrDefault(u => (string?)u!["user_name"] == name && (string?)u["password"] == password);

// 401 without known Basic or Bearer credentials, 403 for a user without role itil, else null.
IResult? Refuse(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    JsonNode? user = null;
    lock (tokens)
    {
        if (auth.StartsWith("Bearer ")) user = tokens.GetValueOrDefault(auth[7..]);
    }
    if (auth.StartsWith("Basic "))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2);
        user = User(pair[0], pair.ElementAtOrDefault(1));
    }
    if (user == null)
        return Results.Json(new { error = new { message = "User Not Authenticated" }, status = "failure" }, statusCode: 401);
    if (!user["roles"]!.AsArray().Any(r => (string?)r == "itil"))
        return Results.Json(new { error = new { message = "Operation Failed" }, status = "failure" }, statusCode: 403);
    return null;
}

app.MapPost("/oauth_token.do", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var client = directory["clients"]!.AsArray().Any(c => (string?)c!["client_id"] == form["client_id"] && (string?)c["client_secret"] == form["client_secret"]);
    var user = User(form["username"], form["password"]);
    if (form["grant_type"] != "password" || !client || user == null)
        return Results.Json(new { error = "access_denied" }, statusCode: 401);
    var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    // Tokens never expire here even though expires_in is reported; a ServiceNow instance rejects a
    // token once it has expired.
    lock (tokens) tokens[token] = user;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 1799 });
});

app.MapPost("/api/now/v1/table/incident", async (HttpRequest request) =>
{
    if (Refuse(request) is IResult refused) return refused;
    var record = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    lock (incidents)
    {
        record["number"] = $"INC{10001 + incidents.Count:D7}";
        record["sys_id"] = Guid.NewGuid().ToString("N");
        incidents.Add(record);
    }
    return Results.Json(new { result = record }, statusCode: 201);
});

app.MapGet("/api/now/v1/table/incident", (HttpRequest request) =>
{
    lock (incidents) return Refuse(request) ?? Results.Json(new { result = incidents });
});

app.Run();
