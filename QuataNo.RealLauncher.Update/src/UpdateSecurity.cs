/*
 * Signs and verifies JSON envelopes that carry an update manifest, and checks downloaded package
 * files against it. VerifySignedPayload reads four string fields from the envelope and takes the
 * PEM key named by keyId from the caller's key map. It decodes the base64 payload and signature,
 * then checks an ECDSA SHA-256 signature in DER form. VerifyManifest deserializes only those
 * verified bytes and applies policy checks, and CreateSignedEnvelope builds the same envelope
 * shape from a manifest and private key. Package files are checked by size first, then by SHA-256;
 * the explicit checks here throw UpdateSecurityException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuataNo.RealLauncher.Update;

public static class UpdateSecurity
{
    public static VerifiedSignedPayload VerifySignedPayload(
        ReadOnlySpan<byte> envelopeBytes,
        IReadOnlyDictionary<string, string> publicKeys)
    {
        // The span is copied because the parsed document keeps using its input memory; malformed
        // JSON throws JsonException here rather than UpdateSecurityException.
        using var document = JsonDocument.Parse(envelopeBytes.ToArray());
        var root = document.RootElement;

        var keyId = RequiredString(root, "keyId");
        var algorithm = RequiredString(root, "algorithm");
        var payload = RequiredString(root, "payload");
        var signature = RequiredString(root, "signature");

        // Only this exact label is accepted, compared ordinally, and it is checked before any key
        // lookup.
        if (!string.Equals(algorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("지원하지 않는 서명 방식입니다.");
        }

        // The key map acts as an allowlist, and its comparer decides whether keyId matching is
        // case-sensitive; a blank PEM counts as absent.
        if (!publicKeys.TryGetValue(keyId, out var publicKeyPem) || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            throw new UpdateSecurityException($"허용되지 않은 서명 키입니다: {keyId}");
        }

        byte[] canonicalPayload;
        byte[] signatureBytes;
        try
        {
            // The signature covers these decoded bytes exactly, so the manifest is later read from
            // them and never from re-encoded JSON.
            canonicalPayload = Convert.FromBase64String(payload);
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (FormatException exception)
        {
            throw new UpdateSecurityException("서명 데이터 형식이 올바르지 않습니다.", exception);
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem.AsSpan());

        // A P-384 key, for example, reports a size of 384 and is rejected here.
        if (ecdsa.KeySize != 256)
        {
            throw new UpdateSecurityException("공개 키는 ECDSA P-256이어야 합니다.");
        }

        // The DER sequence format must match CreateSignedEnvelope; a fixed-length 64-byte
        // signature in the other format would fail to verify.
        var verified = ecdsa.VerifyData(
            canonicalPayload,
            signatureBytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        if (!verified)
        {
            throw new UpdateSecurityException("서명 검증에 실패했습니다.");
        }

        return new VerifiedSignedPayload(keyId, canonicalPayload, envelopeBytes.ToArray());
    }

    public static VerifiedManifest VerifyManifest(ReadOnlySpan<byte> envelopeBytes, UpdateSettings settings)
    {
        var signed = VerifySignedPayload(envelopeBytes, settings.PublicKeys);
        // A payload that is the JSON literal null deserializes to null and is rejected; the shared
        // options keep property names consistent with CreateSignedEnvelope.
        var manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(signed.PayloadBytes, JsonDefaults.Options)
            ?? throw new UpdateSecurityException("업데이트 매니페스트를 해석할 수 없습니다.");

        ValidateManifest(manifest, settings);
        return new VerifiedManifest(manifest, signed.KeyId, signed.PayloadBytes, signed.EnvelopeBytes);
    }

    public static byte[] CreateSignedEnvelope(
        LauncherUpdateManifest manifest,
        string keyId,
        ECDsa privateKey)
    {
        if (privateKey.KeySize != 256)
        {
            throw new UpdateSecurityException("업데이트 개인 키는 ECDSA P-256이어야 합니다.");
        }

        // The payload is serialized once, and the same bytes are both signed and embedded, so a
        // verifier checks exactly what was signed.
        var canonicalPayload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonDefaults.Options);
        var signature = privateKey.SignData(
            canonicalPayload,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);

        // These property names must serialize to exactly the names RequiredString looks up, or
        // verification rejects the envelope.
        var envelope = new
        {
            keyId,
            algorithm = "ECDSA_P256_SHA256",
            payload = Convert.ToBase64String(canonicalPayload),
            signature = Convert.ToBase64String(signature),
        };

        return JsonSerializer.SerializeToUtf8Bytes(envelope, JsonDefaults.Options);
    }

    public static async Task<string> ComputeSha256Async(
        string path,
        CancellationToken cancellationToken = default)
    {
        // The file is read with a 128 KiB buffer, and other openers may read it but not write to
        // it while it is hashed.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // The result is 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexStringLower(hash);
    }

    public static async Task VerifyFileAsync(
        string path,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(path);
        // A missing or wrong-sized file fails before any hashing, so no time is spent hashing a
        // file that cannot match.
        if (!info.Exists || info.Length != expectedSize)
        {
            throw new UpdateSecurityException("업데이트 패키지 크기가 매니페스트와 일치하지 않습니다.");
        }

        var actual = await ComputeSha256Async(path, cancellationToken);
        // The manifest hash may use upper- or lowercase hex.
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("업데이트 패키지 SHA-256 검증에 실패했습니다.");
        }
    }

    private static void ValidateManifest(
        LauncherUpdateManifest manifest,
        UpdateSettings settings)
    {
        // The schema version must be exactly 1, and product, platform and channel must match the
        // settings case-sensitively.
        var compatible = manifest.SchemaVersion == 1
            && string.Equals(manifest.ProductId, settings.ProductId, StringComparison.Ordinal)
            && string.Equals(manifest.Platform, settings.Platform, StringComparison.Ordinal)
            && string.Equals(manifest.Channel, settings.Channel, StringComparison.Ordinal);
        if (!compatible)
        {
            throw new UpdateSecurityException("다른 제품, 플랫폼 또는 채널의 업데이트입니다.");
        }

        var version = UpdateVersion.Parse(manifest.Version);
        var minimumVersion = UpdateVersion.Parse(manifest.MinimumVersion);
        if (minimumVersion.CompareTo(version) > 0)
        {
            throw new UpdateSecurityException("최소 지원 버전은 배포 버전보다 높을 수 없습니다.");
        }

        var now = DateTimeOffset.UtcNow;
        // The age limit is at least one day and future skew at least zero. With 30 days and 5
        // minutes, a release time must fall between now minus 30 days and now plus 5 minutes.
        var oldestAllowed = now.AddDays(
            -Math.Max(1, settings.ManifestMaximumAgeDays));
        var newestAllowed = now.AddMinutes(
            Math.Max(0, settings.AllowedFutureClockSkewMinutes));
        if (manifest.ReleasedAtUtc > newestAllowed || manifest.ReleasedAtUtc < oldestAllowed)
        {
            throw new UpdateSecurityException("업데이트 매니페스트의 배포 시각이 허용 범위를 벗어났습니다.");
        }

        FileSystemSafety.ValidateRelativePath(manifest.EntryPoint);

        // The hash must be exactly 64 hex digits in either case, and the size must be positive.
        var validHash = manifest.Package.Size > 0
            && manifest.Package.Sha256.Length == 64
            && manifest.Package.Sha256.All(Uri.IsHexDigit);
        var validUri = Uri.TryCreate(manifest.Package.Url, UriKind.Absolute, out var packageUri);
        // An unparsable URL leaves packageUri null, so this is false.
        var httpsAllowed = packageUri?.Scheme == Uri.UriSchemeHttps;
        // Since && binds tighter than ||, the http branch needs both the http scheme and a
        // loopback host; file URIs qualify only under the same setting.
        var localAllowed = settings.AllowInsecureLoopback
            && packageUri is not null
            && (packageUri.IsFile || packageUri.Scheme == Uri.UriSchemeHttp && packageUri.IsLoopback);

        if (!validHash || !validUri || (!httpsAllowed && !localAllowed))
        {
            throw new UpdateSecurityException("업데이트 패키지 정보가 올바르지 않습니다.");
        }
    }

    private static string RequiredString(JsonElement element, string name)
    {
        // A missing field, a non-string value and a whitespace-only string are all rejected, and
        // the message names the field.
        if (!element.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString()))
        {
            throw new UpdateSecurityException($"매니페스트에 {name} 값이 없습니다.");
        }

        return property.GetString()!;
    }
}

public sealed class UpdateSecurityException : Exception
{
    public UpdateSecurityException(string message) : base(message)
    {
    }

    public UpdateSecurityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
