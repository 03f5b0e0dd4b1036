/*
 * These tests check how Publisher keeps its identity in a folder and how it enrolls with the
 * directory. The first test opens the same folder several times. It shows that the identity is
 * created once and reused, that an epoch file counts each opening, and that a folder already held
 * by a live Publisher, or an altered or missing identity file, is refused. The second test uses a
 * fake directory, built from Handler, that answers enrollment twice with bad data and then with
 * good data. It shows that a failed enrollment is not kept and is simply run again on the next
 * send.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using GarroTia.ServerList.Torch;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroTia.ServerList.Tests;

public class PublisherTests
{
    private static string NewFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void IdentityIsMadeOnceReusedAndGuarded()
    {
        var folder = NewFolder();
        using var http = new HttpClient();
        string[] ids;
        using (var first = new Publisher(folder, http))
        {
            ids = [first.InstallationId, first.ListingId];
            Assert.True(File.Exists(Path.Combine(folder, "machine-key.pem")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "epoch")));
            // A second Publisher on a folder that a live instance still holds must fail with an
            // IOException.
            Assert.ThrowsAny<IOException>(() => new Publisher(folder, http));
        }
        using (var second = new Publisher(folder, http))
        {
            Assert.Equal(ids, new[] { second.InstallationId, second.ListingId });
            // The epoch file counts openings, so the second opening raises it from 1 to 2.
            Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "epoch")));
        }
        var identity = Path.Combine(folder, "identity.json");
        // The same ids with the installation id in upper case are still rejected, so the stored
        // identity must match exactly and is not compared case-insensitively.
        File.WriteAllText(identity, "[\"" + ids[0].ToUpperInvariant() + "\",\"" + ids[1] + "\"]");
        Assert.Throws<InvalidDataException>(() => new Publisher(folder, http));
        File.Delete(identity);
        // Once identity.json is gone, machine-key.pem is still there, and Publisher refuses to
        // make a new identity over the existing key.
        Assert.Throws<InvalidDataException>(() => new Publisher(folder, http));
    }

    [Fact]
    public async Task FailedEnrollmentIsNotKeptAndRunsAgain()
    {
        var enrollments = 0;
        string? bearer = null;
        using var http = new HttpClient(new Handler(async request =>
        {
            // Every request that is not an enrollment records its bearer token, so the last
            // publication shows which upload token Publisher kept.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/enroll"))
            {
                bearer = request.Headers.Authorization?.Parameter;
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            var enrollment = JObject.Parse(await request.Content!.ReadAsStringAsync());
            using var rsa = RSA.Create();
            // The token is encrypted with the public key Publisher sent, so only the matching
            // private key in the folder can read it.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)enrollment["publicKey"]!), out _);
            // The first answer names another installation and the second carries a 63-character token.
            var (installation, token) = ++enrollments switch
            {
                1 => (Guid.NewGuid().ToString("N"), new string('a', 64)),
                2 => ((string)enrollment["installationId"]!, new string('a', 63)),
                _ => ((string)enrollment["installationId"]!, new string('b', 64)),
            };
            var encrypted = rsa.Encrypt(Encoding.ASCII.GetBytes(token), RSAEncryptionPadding.OaepSHA256);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new JObject
                { ["installationId"] = installation, ["encryptedUploadToken"] = Convert.ToBase64String(encrypted) }.ToString()) };
        })) { BaseAddress = new Uri("http://directory.test/") };
        using var publisher = new Publisher(NewFolder(), http);
        var listing = new Listing("", "Name", "play.test", 27016, DateTimeOffset.UtcNow, true, 1, 8, 1f);
        Admin[] admins = [new("Steam", "76561198000000001")];

        // The first send fails because the returned installation id differs from the one sent, and
        // the second fails because the token is 63 characters rather than 64.
        await Assert.ThrowsAsync<InvalidDataException>(() => publisher.SendAsync(listing, admins, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => publisher.SendAsync(listing, admins, default));
        await publisher.SendAsync(listing, admins, default);
        // Three enrollments prove that neither failed answer was stored; each send enrolled again.
        Assert.Equal(3, enrollments);
        Assert.Equal(new string('b', 64), bearer);
    }

    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every request goes to the test's delegate, and the cancellation token is not used.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            answer(request);
    }
}
