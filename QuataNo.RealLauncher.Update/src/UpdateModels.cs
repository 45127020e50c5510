/*
 * Immutable records for a launcher update manifest and its downloadable package, the results of
 * verifying a signed manifest or payload, and progress reports for an update.
 */
namespace QuataNo.RealLauncher.Update;

public sealed record UpdatePackage(
    string Url,
    long Size,
    string Sha256);

public sealed record LauncherUpdateManifest(
    int SchemaVersion,
    string ProductId,
    string Platform,
    string Channel,
    string Version,
    string MinimumVersion,
    bool Mandatory,
    DateTimeOffset ReleasedAtUtc,
    string ReleaseNotesUrl,
    string EntryPoint,
    UpdatePackage Package);

/// <summary>
/// Keeps the raw signed payload and envelope bytes alongside the parsed manifest and the signing
/// key id.
/// </summary>
public sealed record VerifiedManifest(
    LauncherUpdateManifest Manifest,
    string KeyId,
    byte[] SignedPayload,
    byte[] EnvelopeBytes);

public sealed record VerifiedSignedPayload(
    string KeyId,
    byte[] PayloadBytes,
    byte[] EnvelopeBytes);

public sealed record UpdateProgress(
    string Stage,
    long BytesReceived,
    long TotalBytes,
    double Percent,
    string Message);
