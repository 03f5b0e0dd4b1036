/*
 * Keeps one persistent RSA identity per directory and uses it to publish a listing, or withdraw
 * it. The constructor opens an exclusive lock file, loads or creates the key pair and two ids,
 * then raises a stored epoch by one, so each run has its own epoch. The first SendAsync call
 * enrolls: it signs a challenge, then decrypts the bearer credential the server sends back. Later
 * calls reuse that credential. Every payload carries the epoch and a sequence number that goes up
 * by one on each call. The lock is held until Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GarroTia.ServerList.Torch
{
    public sealed class Publisher : IDisposable
    {
        /// <summary>
        /// Routes are relative, so this client needs a BaseAddress. Dispose leaves it open; the
        /// caller owns it.
        /// </summary>
        private readonly HttpClient http;

        /// <summary>
        /// Opened with FileShare.None, so a second Publisher on the same directory fails while this
        /// handle is open.
        /// </summary>
        private readonly FileStream processLock;

        private readonly AsymmetricCipherKeyPair key;

        private readonly long epoch;

        /// <summary>
        /// Starts at zero in each run, so the first payload of an epoch has sequence 1.
        /// </summary>
        private long sequence;

        /// <summary>
        /// Null until enrollment succeeds; after that it holds a 64-character token sent as a
        /// bearer header.
        /// </summary>
        private string credential;

        public string InstallationId { get; }

        public string ListingId { get; }

        public Publisher(string directory, HttpClient http)
        {
            this.http = http;
            Directory.CreateDirectory(directory);
            processLock = new FileStream(
                Path.Combine(directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Any failure below releases the lock before rethrowing, so a failed constructor does
            // not block a retry.
            try
            {
                var identityPath = Path.Combine(directory, "identity.json");
                var keyPath = Path.Combine(directory, "machine-key.pem");
                if (File.Exists(identityPath))
                {
                    var saved = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(identityPath));
                    // The file must hold exactly two ids, each a lowercase 32-digit hex GUID with
                    // no dashes ("N" format). An uppercase or dashed id is rejected.
                    if (saved.Length != 2 || Array.Exists(saved,
                        id => !Guid.TryParseExact(id, "N", out _) || id != id.ToLowerInvariant()))
                        throw new InvalidDataException("Invalid publisher identity.");
                    InstallationId = saved[0];
                    ListingId = saved[1];
                    // If the identity exists but the key file does not, OpenText throws and the
                    // constructor fails.
                    using var reader = File.OpenText(keyPath);
                    key = (AsymmetricCipherKeyPair)new PemReader(reader).ReadObject();
                }
                else if (File.Exists(keyPath))
                {
                    // A key with no identity file is refused rather than overwritten, because that
                    // would discard the key.
                    throw new InvalidDataException("Incomplete publisher identity; restore its matching identity file.");
                }
                else
                {
                    var generator = new RsaKeyPairGenerator();
                    generator.Init(new KeyGenerationParameters(new SecureRandom(), 3072));
                    key = generator.GenerateKeyPair();
                    using (var buffer = new StringWriter())
                    {
                        new PemWriter(buffer).WriteObject(key);
                        // The key is written before the identity. If the process stops between the
                        // two writes, the next start reaches the refusal branch above.
                        DurableWrite(keyPath, buffer.ToString());
                    }

                    InstallationId = Guid.NewGuid().ToString("N");
                    ListingId = Guid.NewGuid().ToString("N");
                    DurableWrite(identityPath, JsonConvert.SerializeObject(new[] { InstallationId, ListingId }));
                }

                var epochPath = Path.Combine(directory, "epoch");
                var current = File.Exists(epochPath)
                    ? long.Parse(File.ReadAllText(epochPath), CultureInfo.InvariantCulture)
                    : 0;
                if (current < 0) throw new InvalidDataException("Invalid publisher epoch.");
                // A missing file counts as 0, so the first epoch is 1. A file holding 4 gives
                // epoch 5, which is written back. The checked addition throws at long.MaxValue.
                epoch = checked(current + 1);
                DurableWrite(epochPath, epoch.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                processLock.Dispose();
                throw;
            }
        }

        public async Task SendAsync(Listing listing, Admin[] admins, CancellationToken token)
        {
            // The sequence advances before any network call, so a failed send still uses up its
            // number.
            var next = checked(sequence + 1L);
            sequence = next;
            if (credential == null)
            {
                var publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory
                    .CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded());
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The challenge joins four lines with newlines: a fixed label, the installation
                // id, the base64 DER public key, and the Unix time in seconds.
                var challenge = Encoding.UTF8.GetBytes(
                    string.Join("\n", "GarroTia.Diagnostics.Enrollment.v1", InstallationId, publicKey,
                        timestamp.ToString(CultureInfo.InvariantCulture)));
                // RSA-PSS with SHA-256 and a 32-byte salt, signed with the private key.
                var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
                signer.Init(true, key.Private);
                signer.BlockUpdate(challenge, 0, challenge.Length);
                // The credential is still null here, so this request carries no Authorization or
                // installation header.
                using var enrollment = await SendJsonAsync(
                    HttpMethod.Post,
                    "v1/installations/enroll",
                    new Enrollment(InstallationId, publicKey, timestamp, Convert.ToBase64String(signer.GenerateSignature())),
                    token);
                var response = JsonConvert.DeserializeObject<EnrollmentResponse>(
                    await ReadBoundedAsync(enrollment, token), Wire.Json);
                if (response.InstallationId != InstallationId)
                    throw new InvalidDataException("Enrollment identity mismatch.");
                var cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
                cipher.Init(false, key.Private);
                var encrypted = Convert.FromBase64String(response.EncryptedUploadToken);
                // The token is decrypted with RSA-OAEP (SHA-256) and the private key. It is kept
                // only if it is 64 characters long; otherwise the next call enrolls again.
                var decrypted = Encoding.ASCII.GetString(cipher.ProcessBlock(encrypted, 0, encrypted.Length));
                if (decrypted.Length != 64)
                    throw new InvalidDataException("Invalid enrollment credential.");
                credential = decrypted;
            }

            // A null listing sends a withdrawal by POST. Otherwise a publication is sent by PUT,
            // carrying the admins and a copy of the listing whose ListingId is replaced by this
            // installation's.
            object payload = listing == null
                ? new Withdrawal(1, InstallationId, epoch, next)
                : new Publication(1, InstallationId, epoch, next, 1, DateTimeOffset.UtcNow.ToString("O"), new string('0', 32),
                    admins, new[] { listing with { ListingId = ListingId } });
            // Only the status matters here: SendJsonAsync has already thrown on failure, and the
            // reply is disposed unread.
            using var reply = await SendJsonAsync(listing == null ? HttpMethod.Post : HttpMethod.Put,
                listing == null ? "v1/torch/withdraw" : "v1/torch/publication", payload, token);
        }

        private async Task<HttpResponseMessage> SendJsonAsync(
            HttpMethod method, string route, object payload, CancellationToken token)
        {
            // The request is disposed when this method returns. The response goes to the caller,
            // who must dispose it.
            using var request = new HttpRequestMessage(method, route);
            if (credential != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
                request.Headers.Add("X-Installation-Id", InstallationId);
            }

            request.Content = new StringContent(JsonConvert.SerializeObject(payload, Wire.Json), Encoding.UTF8,
                "application/json");
            // ResponseHeadersRead leaves the body unbuffered, so ReadBoundedAsync can enforce its
            // limit while reading.
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                response.Dispose();
                throw new HttpRequestException("Backoffice status " + status);
            }

            return response;
        }

        private static async Task<string> ReadBoundedAsync(HttpResponseMessage response, CancellationToken token)
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            // One byte more than the 8192-byte limit, so an oversized body can be detected. For
            // example, 8192 bytes are accepted and 8193 throw.
            var bytes = new byte[(2 * 4096) + 1];
            var size = 0;
            // Reads until the buffer is full or the stream ends.
            while (size < bytes.Length && await stream.ReadAsync(bytes, size, bytes.Length - size, token) is var read && read > 0)
                size += read;
            if (size > 2 * 4096) throw new InvalidDataException("Backoffice response exceeds limit.");
            return Encoding.UTF8.GetString(bytes, 0, size);
        }

        private static void DurableWrite(string path, string value)
        {
            // The value is written to a .tmp file and flushed through to disk, then moved or
            // swapped into place. A partial write therefore stays in the .tmp file, not at path.
            var temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(value);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Only the lock is released; the HttpClient stays open.
        /// </summary>
        public void Dispose() => processLock.Dispose();
    }
}
