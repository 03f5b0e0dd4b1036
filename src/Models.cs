/*
 * Immutable records describe the payloads of a withdrawal and of a publication, which nests
 * admins, listings and optional cluster data; data annotations bound versions, sequences, string
 * lengths and counts.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GarroTia.ServerList.Torch;

/// <summary>
/// The range pins SchemaVersion to exactly 1, and Sequence must be at least 1.
/// </summary>
public sealed record Withdrawal(
	[Range(1, 1)] int SchemaVersion,
	[StringLength(64)] string InstallationId,
	long Epoch,
	[Range(1, long.MaxValue)] long Sequence
);
/// <summary>
/// One signed upload of this installation's listings and admin roster; the sequence follows the
/// same rules as a withdrawal's.
/// </summary>
public sealed record Publication(
	[Range(1, 1)] int SchemaVersion,
	[StringLength(64)] string InstallationId,
	long Epoch,
	[Range(1, long.MaxValue)] long Sequence,
	int ListingCount,
	string SentAtUtc,
	[StringLength(32)] string Nonce,
	Admin[] Admins,
	Listing[] Listings
);
/// <summary>
/// Provider and Subject are both required and each allows at most 64 characters.
/// </summary>
public sealed record Admin(
	[Required, StringLength(64)] string Provider,
	[Required, StringLength(64)] string Subject
);
/// <summary>
/// ListingId must be 45 to 64 characters long; an omitted Platform becomes "Torch" and an omitted
/// Cluster null, and the nullable counts and SimSpeed must be non-negative when present.
/// </summary>
public sealed record Listing(
	[StringLength(64, MinimumLength = 45)] string ListingId,
	[Required, StringLength(255)] string Name,
	[Required, StringLength(255)] string PublicHost,
	int PublicPort,
	DateTimeOffset? ObservedAtUtc,
	bool? Running,
	[Range(0, int.MaxValue)]int? PlayersOnline,
	[Range(0, int.MaxValue)] int? MaxPlayers,
	[Range(0, float.MaxValue)] float? SimSpeed,
	[StringLength(255)] string? Platform = "Torch",
	Cluster? Cluster = null
);
/// <summary>
/// No rule here ties Online to Total, so Online may exceed Total.
/// </summary>
public sealed record Cluster(
	[Required, StringLength(64)] string Kind,
	[Range(0, int.MaxValue)] int? Online,
	[Range(0, int.MaxValue)] int? Total
);
