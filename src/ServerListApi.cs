/*
 * Declares two immutable records for enrollment: what an installation sends, and the reply
 * carrying its upload token.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace GarroTia.ServerList.Torch;

/// <summary>
/// As a record, it compares by value, so enrollments with equal fields count as equal.
/// </summary>
public sealed record Enrollment(
    string InstallationId,
    string PublicKey,
    long IssuedAt,
    string Signature
);

public sealed record EnrollmentResponse(
    string InstallationId,
    string EncryptedUploadToken
);
