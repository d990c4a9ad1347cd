// Stand-in for the web application's back end that hands the app its documents' hashes and takes
// the signatures back. Each file of the documents folder is a document (attId 1, 2, ... in name
// order); a verified signature is written beside it as <name>.sig, the mass-signing fallback
// report as fallback.json.
// dotnet run --project stubs/BackEnd -- --urls http://127.0.0.1:5080 --token <token> --documents <folder>
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

const string HashPath = "/api/signing/hashes";
const string SignaturePath = "/api/signing/signatures";
const string FallbackFile = "fallback.json";

var app = WebApplication.CreateBuilder(args).Build();
var token = app.Configuration["token"] ?? throw new ArgumentException("--token is missing");
var folder = app.Configuration["documents"] ?? throw new ArgumentException("--documents is missing");
var closed = false;

List<(int AttId, string Path)> Documents() => Directory.GetFiles(folder)
    .Where(f => !f.EndsWith(".sig") && Path.GetFileName(f) != FallbackFile)
    .Order(StringComparer.Ordinal)
    .Select((path, i) => (i + 1, path)).ToList();

// A wrong or closed token gets 401.
app.Use(async (context, next) =>
{
    if (closed || context.Request.Headers.Authorization != $"Bearer {token}")
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    else
        await next();
});

// The documents to sign: all, or those named by attIds. One already signed is not handed out.
app.MapPost(HashPath, (HashRequest request) =>
{
    var wanted = request.AttIds?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToHashSet();
    int.TryParse(request.ReportId, out var caseId);
    return Documents().Where(d => wanted is null || wanted.Count == 0 || wanted.Contains(d.AttId)).Select(d =>
    {
        var signed = File.Exists(d.Path + ".sig");
        return new DocumentHash(d.AttId, caseId, d.AttId, Path.GetFileName(d.Path),
            signed ? "" : Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(d.Path))),
            signed ? 16 : 0); // 16: SignatureStatus.DocumentLocked
    }).ToList();
});

// A signature is kept when it verifies against the document's hash with the first certificate's key.
app.MapPost(SignaturePath, (SignatureUpload upload) =>
{
    var document = Documents().FirstOrDefault(d => d.AttId == upload.AttId);
    if (document.Path is null || upload.Certificates is not { Count: > 0 })
        return Results.BadRequest();
    var signature = Convert.FromBase64String(upload.Signature);
    using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(upload.Certificates[0]));
    using var key = certificate.GetRSAPublicKey();
    if (key is null || !key.VerifyHash(SHA256.HashData(File.ReadAllBytes(document.Path)), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        return Results.BadRequest();
    File.WriteAllBytes(document.Path + ".sig", signature);
    return Results.Ok();
});

app.MapPost(SignaturePath + "/fallback", (JsonElement report) =>
{
    File.WriteAllText(Path.Combine(folder, FallbackFile), report.GetRawText());
    return Results.Ok();
});

// The signing session is over: the token is refused from now on.
app.MapDelete(SignaturePath, () =>
{
    closed = true;
    return Results.Ok();
});

app.Run();

record HashRequest(string? ReportId, string? AttIds, string? ConId, List<string>? Certificates);
record DocumentHash(int AttId, int CaseId, int PpaId, string Name, string Hash, int Status);
record SignatureUpload(string? ReportId, int AttId, int CaseId, int PpaId, string Signature, List<string>? Certificates);
