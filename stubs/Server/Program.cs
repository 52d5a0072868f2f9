// Stand-in for the document server: delivery info, legacy packages of its own sample PDFs,
// customer activation and document list, update feed. Licence, open and print always refuse.
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var cfg = app.Configuration;
var customers = cfg.GetSection("Customers").Get<Customer[]>() ?? [];
var deliveries = cfg.GetSection("Deliveries").Get<Delivery[]>() ?? [];
var installer = Path.Combine(AppContext.BaseDirectory, "SecurePdfViewerSetup.msi");

static IResult Error(string message, int status) => Results.Json(new { error = message }, statusCode: status);
static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";
Customer? Find(Body b) => customers.FirstOrDefault(c => c.CustomerCode == b.CustomerCode && c.AccessToken == b.AccessToken);
const string BadCustomer = "The customer code or access token is not valid.";

app.MapGet("/api/desktop/{token}/info", (string token) =>
{
    var d = deliveries.FirstOrDefault(d => d.Token == token);
    if (d is null) return Error("Unknown delivery link.", 404);
    if (d.File != "") return Results.Json(new { documentName = d.DocumentName, legacyPackageUrl = $"/packages/{token}.securepdf" });
    var c = customers.First(c => c.CustomerCode == d.CustomerCode);
    var doc = c.Documents.First(x => x.Id == d.GrantId);
    return Results.Json(new { documentName = doc.DocumentName, customerCode = c.CustomerCode, accessToken = c.AccessToken, grantId = d.GrantId });
});

app.MapGet("/packages/{token}.securepdf", (string token, HttpRequest req) =>
{
    var d = deliveries.FirstOrDefault(d => d.Token == token);
    if (d is null) return Error("Unknown secure package.", 404);
    var (file, id) = d.File != "" ? (d.File, d.DocumentId)
        : (customers.SelectMany(c => c.Documents).First(x => x.Id == d.GrantId).File, d.GrantId);
    using var aes = Aes.Create();
    aes.KeySize = 256;
    var payload = aes.EncryptCbc(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file)), aes.IV);
    return Results.Json(new
    {
        header = new { serverUrl = Origin(req), grantToken = token, documentId = id },
        iv = Convert.ToBase64String(aes.IV),
        payload = Convert.ToBase64String(payload),
    });
});

app.MapPost("/api/customer/activate", (Body b) => Find(b) is null ? Error(BadCustomer, 401) : Results.Json(new { }));
app.MapPost("/api/customer/documents", (Body b) => Find(b) is { } c
    ? Results.Json(c.Documents.Select(x => new { id = x.Id, documentName = x.DocumentName }))
    : Error(BadCustomer, 401));

foreach (var path in new[] { "/api/viewer/license", "/api/viewer/print", "/api/customer/open", "/api/customer/print" })
    app.MapPost(path, () => Error("The document server stand-in grants no licences.", 403));

app.MapGet("/api/viewer/update", (HttpRequest req) => Results.Json(new
{
    version = cfg["Update:Version"] ?? "1.0.0",
    installerUrl = Origin(req) + "/downloads/SecurePdfViewerSetup.msi",
    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer))),
    mandatory = cfg.GetValue<bool>("Update:Mandatory"),
    message = cfg["Update:Message"] ?? "",
}));
app.MapGet("/downloads/SecurePdfViewerSetup.msi", () => Results.File(installer, "application/octet-stream"));

app.Run();

sealed record Doc(string Id, string DocumentName, string File);
sealed record Customer(string CustomerCode, string AccessToken, string Name, Doc[] Documents);
sealed record Delivery(string Token, string CustomerCode = "", string GrantId = "", string DocumentName = "", string DocumentId = "", string File = "");
sealed record Body(string? CustomerCode, string? AccessToken);
