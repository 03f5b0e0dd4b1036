// A small working replacement of the GarroTia server directory: it enrolls installations, checks
// their signed publications and withdrawals, and prints each one it accepts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
// Only the lines below say what was accepted; the framework keeps to its start-up lines and its warnings.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var tokens = new ConcurrentDictionary<string, string>();
var accepted = new Dictionary<string, (long Epoch, long Sequence)>();

app.MapPost("v1/installations/enroll", (Enrollment enrollment) =>
{
    using var rsa = RSA.Create();
    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(enrollment.PublicKey), out _);
    // The publisher signs the label, installation id, public key and Unix seconds, joined by newlines.
    var challenge = Encoding.UTF8.GetBytes(string.Join("\n", "GarroTia.Diagnostics.Enrollment.v1",
        enrollment.InstallationId, enrollment.PublicKey, enrollment.IssuedAt));
    if (!rsa.VerifyData(challenge, Convert.FromBase64String(enrollment.Signature), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss))
        return Results.BadRequest();
    var token = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 64);
    tokens[enrollment.InstallationId] = token;
    var encrypted = rsa.Encrypt(Encoding.ASCII.GetBytes(token), RSAEncryptionPadding.OaepSHA256);
    return Results.Ok(new { enrollment.InstallationId, EncryptedUploadToken = Convert.ToBase64String(encrypted) });
});
app.MapPut("v1/torch/publication", (HttpRequest request, Upload upload) => Accept(request, upload, "publication"));
app.MapPost("v1/torch/withdraw", (HttpRequest request, Upload upload) => Accept(request, upload, "withdrawal"));
app.Run();

IResult Accept(HttpRequest request, Upload upload, string kind)
{
    var installation = request.Headers["X-Installation-Id"].ToString();
    if (installation != upload.InstallationId || !tokens.TryGetValue(installation, out var token)
        || request.Headers.Authorization.ToString() != "Bearer " + token)
        return Results.Unauthorized();
    lock (accepted)
    {
        // A request that is not newer than the last accepted one is a replay or arrived out of order.
        if (accepted.TryGetValue(installation, out var last) && (upload.Epoch, upload.Sequence).CompareTo(last) <= 0)
            return Results.Conflict();
        accepted[installation] = (upload.Epoch, upload.Sequence);
    }
    var line = $"{kind} {installation} epoch {upload.Epoch} sequence {upload.Sequence}";
    if (upload.Listings is [var listing, ..])
        line += $": \"{listing.Name}\" {listing.PublicHost}:{listing.PublicPort}"
            + $" players {listing.PlayersOnline}/{listing.MaxPlayers} sim {listing.SimSpeed}"
            + $" cluster {listing.Cluster?.Kind} {listing.Cluster?.Online}/{listing.Cluster?.Total}"
            + $" admins {upload.Admins?.Length}";
    Console.WriteLine(line);
    return Results.Ok();
}

record Enrollment(string InstallationId, string PublicKey, long IssuedAt, string Signature);
record Upload(string InstallationId, long Epoch, long Sequence, JsonElement[]? Admins, Listing[]? Listings);
record Listing(string Name, string PublicHost, int PublicPort, int? PlayersOnline, int? MaxPlayers, float? SimSpeed,
    Cluster? Cluster);
record Cluster(string Kind, int? Online, int? Total);
