// Stand-in for the Zalvimex backend server: sign-in (connect/token), pharmacy, patient,
// notification and log-upload calls, and the update feed, with its data held in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using ZalvimexApi;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var users = builder.Configuration.GetSection("Users").Get<List<User>>() ?? new();
var tokens = new TokenIssuer();
var activities = JsonSerializer.Deserialize<List<Activity>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "activities.json")))!;
var patients = new ConcurrentDictionary<(Guid Pharmacy, string NationalId), JsonObject>();
string uploads = Path.Combine(AppContext.BaseDirectory, "uploads");

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "releases")),
    RequestPath = "/releases"
});

Guid IdOf(JsonObject patient) => patient["id"]!.GetValue<Guid>();

// The user signed in with the request's bearer token, or null.
User? Caller(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? tokens.UserOf(header["Bearer ".Length..]) : null;
}

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    User? user = form["grant_type"].ToString() switch
    {
        "password" => users.FirstOrDefault(u => u.UserName == form["username"] && u.Password == form["password"]),
        "refresh_token" => tokens.Redeem(form["refresh_token"].ToString()),
        _ => null
    };
    if (user == null)
    {
        return Results.BadRequest(new { error = "invalid_grant", error_description = "The credentials or the refresh token are not valid." });
    }
    string issuer = $"{request.Scheme}://{request.Host}/";
    return Results.Json(tokens.Issue(user, issuer));
});

app.MapGet("/api/Pharmacy/get-pharmacy-name-authorized", (HttpRequest request) =>
    Caller(request) is { } user ? Results.Json(user.PharmacyName) : Results.Unauthorized());

app.MapGet("/api/Pharmacy/get-pharmacy-url-authorized", (HttpRequest request) =>
    Caller(request) is { } user ? Results.Json(user.PharmacyUrl) : Results.Unauthorized());

app.MapPost("/api/Patient/create-patient-from-dto", (HttpRequest request, JsonObject patient) =>
{
    if (Caller(request) is not { } user)
    {
        return Results.Unauthorized();
    }
    string nationalId = patient["nationalId"]?.GetValue<string>() ?? "";
    if (nationalId == "")
    {
        return Results.BadRequest(new { error = "nationalId is required" });
    }
    var key = (user.PharmacyId, nationalId);
    // The same national number again updates the stored patient and keeps its Id.
    Guid id = patients.TryGetValue(key, out var stored) ? IdOf(stored) : Guid.NewGuid();
    patient["id"] = id;
    // Gender comes in as the number that the client writes and goes out as text.
    patient["gender"] = patient["gender"]?.GetValue<int>() switch { 1 => "Male", 2 => "Female", _ => "Undefined" };
    patients[key] = patient;
    return Results.Json(patient);
});

app.MapGet("/pharmacist/contacts/{id:guid}/true", (Guid id) =>
{
    var patient = patients.Values.FirstOrDefault(p => IdOf(p) == id);
    if (patient == null)
    {
        return Results.NotFound();
    }
    string name = WebUtility.HtmlEncode($"{patient["firstName"]} {patient["lastName"]}");
    return Results.Content($"<!DOCTYPE html><html><head><title>{name}</title></head><body><h1>{name}</h1></body></html>", "text/html");
});

// The program calls the notification API without a token.
app.MapPost("/api/CheckPatientEligibility", (EligibilityRequest request) =>
{
    var patient = patients.TryGetValue((request.PharmacyId, request.NationalId), out var stored) ? IdOf(stored) : Guid.Empty;
    List<Activity> open;
    lock (activities)
    {
        open = activities.Where(a => a.NationalNr == request.NationalId && !a.IsDeleted).ToList();
    }
    return Results.Json(new
    {
        idPatient = patient,
        Color = open.Count == 0 ? 1 : open.Max(a => a.Color),
        Activities = open.Select(a => new { a.ActivityId, a.ActivityType, a.Message })
    });
});

app.MapPost("/api/UpdateClickedActivity", (ClickedUpdate update) =>
{
    lock (activities)
    {
        var activity = activities.FirstOrDefault(a => a.ActivityId.ToString() == update.ActivityId);
        if (activity == null)
        {
            return Results.NotFound();
        }
        foreach (var property in update.Properties ?? new())
        {
            activity.Properties[property.Key] = property.Value;
        }
        return Results.Ok();
    }
});

app.MapPost("/api/Document/upload-file", async (HttpRequest request) =>
{
    if (Caller(request) == null)
    {
        return Results.Unauthorized();
    }
    var file = (await request.ReadFormAsync()).Files["logFile"];
    if (file == null)
    {
        return Results.BadRequest(new { error = "logFile is required" });
    }
    // The part's file name is the path to store it at, kept inside the uploads folder.
    string path = Path.GetFullPath(Path.Combine(uploads, file.FileName));
    if (!path.StartsWith(uploads + Path.DirectorySeparatorChar))
    {
        return Results.BadRequest(new { error = "The file name leaves the uploads folder" });
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    await using (var target = File.Create(path))
    {
        await file.CopyToAsync(target);
    }
    return Results.Ok();
});

app.Run();

record User(string UserName, string Password, Guid PharmacyId, string PharmacyName, string PharmacyUrl);

record EligibilityRequest(string NationalId, Guid PharmacyId);

record ClickedUpdate(string PatientId, string ActivityId, Dictionary<string, string>? Properties);

class Activity
{
    public Guid ActivityId { get; } = Guid.NewGuid();
    public string NationalNr { get; set; } = "";
    public string ActivityType { get; set; } = "";
    public string Message { get; set; } = "";
    public int Color { get; set; }
    public Dictionary<string, string> Properties { get; } = new();
    public bool IsDeleted => Properties.GetValueOrDefault("IsDeleted") == "true";
}
