/*
 * Tests for the self-update library, roughly in the order an update runs: version policy,
 * signed-manifest checks, update settings, download and staging, safe zip extraction, the swap
 * transaction with rollback and recovery, state and cleanup, and protection of restart arguments.
 * Release supplies a package, a manifest for it, a signed envelope and settings that trust its
 * key. LoopbackServer serves bodies by path and records every request. Each test works in fresh
 * temp folders and on its own servers, so the tests share no state.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuataNo.RealLauncher.Update;

namespace QuataNo.Tests;

public sealed class UpdatePolicyTests
{
    /// <summary>
    /// Only version, minimum and the mandatory flag vary. Product, platform, channel and schema are
    /// fixed, and Determine reads nothing from the package.
    /// </summary>
    private static LauncherUpdateManifest Manifest(string version, string minimum, bool mandatory) =>
        new(1, "real-launcher", "win-x64", "stable", version, minimum, mandatory, DateTimeOffset.UtcNow, "", "a.exe", new UpdatePackage("", 1, ""));

    /// <summary>
    /// Equal versions need no update. 1.2.10 against 1.2.9 shows the parts are compared as numbers,
    /// not text. An installed 1.2.0 above the minimum 1.1.0 gives Optional. Below the minimum
    /// 1.3.0, or with the flag set, it gives Mandatory. A newer four-part installed version gives
    /// None.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.2.0", "1.0.0", false, LauncherUpdateDisposition.None)]
    [InlineData("1.2.10", "1.2.9", "1.0.0", false, LauncherUpdateDisposition.None)]
    [InlineData("1.2.0", "1.5.0", "1.1.0", false, LauncherUpdateDisposition.Optional)]
    [InlineData("1.2.0", "1.5.0", "1.3.0", false, LauncherUpdateDisposition.Mandatory)]
    [InlineData("1.2.0", "1.5.0", "1.0.0", true, LauncherUpdateDisposition.Mandatory)]
    [InlineData("1.2.0.1", "1.2.0", "1.0.0", false, LauncherUpdateDisposition.None)]
    public void DetermineComparesVersionsNumerically(string installed, string target, string minimum, bool mandatory, LauncherUpdateDisposition expected) =>
        Assert.Equal(expected, LauncherUpdatePolicy.Determine(installed, Manifest(target, minimum, mandatory)));

    /// <summary>
    /// Versions with two parts or five parts, a pre-release suffix, or a non-numeric part are
    /// refused, while three and four numeric parts are accepted above.
    /// </summary>
    [Theory]
    [InlineData("1.2")]
    [InlineData("1.2.3.4.5")]
    [InlineData("1.2.3-beta")]
    [InlineData("1.x.3")]
    public void MalformedVersionsAreRefused(string version) =>
        Assert.Throws<UpdateSecurityException>(() => UpdateVersion.Parse(version));
}

public sealed class ManifestTests
{
    [Fact]
    public async Task SignedManifestVerifiesAndItsPackageHashMatches()
    {
        using var release = new Release();
        // The package URL is the file URI of Release's local package, so the hash and size checks
        // below run on a real file.
        var manifest = release.Manifest(new Uri(release.PackagePath).AbsoluteUri);
        var verified = UpdateSecurity.VerifyManifest(release.Envelope(manifest), release.Settings(""));
        Assert.Equal("1.1.0", verified.Manifest.Version);
        // VerifyManifest reports which trusted key signed the envelope, here the key named main.
        Assert.Equal("main", verified.KeyId);
        await UpdateSecurity.VerifyFileAsync(release.PackagePath, manifest.Package.Size, manifest.Package.Sha256);
        // ComputeSha256Async returns lower-case hex, so the manifest's hash is lower-cased before
        // comparing.
        Assert.Equal(manifest.Package.Sha256.ToLowerInvariant(), await UpdateSecurity.ComputeSha256Async(release.PackagePath));
        // A size one byte too large and an all-zero hash each make VerifyFileAsync throw.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => UpdateSecurity.VerifyFileAsync(release.PackagePath, manifest.Package.Size + 1, manifest.Package.Sha256));
        await Assert.ThrowsAsync<UpdateSecurityException>(() => UpdateSecurity.VerifyFileAsync(release.PackagePath, manifest.Package.Size, new string('0', 64)));
    }

    /// <summary>
    /// Each name picks one rule for EachManifestRuleRefuses to break; the rest of the manifest
    /// stays as Release built it.
    /// </summary>
    public static TheoryData<string> Faults => new()
    {
        "algorithm", "keyId", "signature", "product", "platform", "channel", "schema", "minimum", "old", "future",
        "entryPoint", "hash", "size", "http", "file",
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public void EachManifestRuleRefuses(string fault)
    {
        using var release = new Release();
        var manifest = release.Manifest("http://127.0.0.1/package.zip");
        var settings = release.Settings("");
        // Release's version is 1.1.0, so a minimum of 1.2.0 lies above the release itself. old is
        // 91 days back and future 20 minutes ahead. The entry point escapes its folder, the hash
        // isn't 64 hex digits, the size is zero, and http points at a host other than loopback.
        manifest = fault switch
        {
            "product" => manifest with { ProductId = "other" },
            "platform" => manifest with { Platform = "linux-x64" },
            "channel" => manifest with { Channel = "beta" },
            "schema" => manifest with { SchemaVersion = 2 },
            "minimum" => manifest with { MinimumVersion = "1.2.0" },
            "old" => manifest with { ReleasedAtUtc = DateTimeOffset.UtcNow.AddDays(-91) },
            "future" => manifest with { ReleasedAtUtc = DateTimeOffset.UtcNow.AddMinutes(20) },
            "entryPoint" => manifest with { EntryPoint = "../evil.exe" },
            "hash" => manifest with { Package = manifest.Package with { Sha256 = "abc" } },
            "size" => manifest with { Package = manifest.Package with { Size = 0 } },
            "http" => manifest with { Package = manifest.Package with { Url = "http://example.invalid/p.zip" } },
            _ => manifest,
        };
        // For file, the settings are rebuilt with only the public keys, so every other option
        // returns to its default, and the package URL becomes a file: URI; together they are
        // expected to be refused.
        if (fault == "file") settings = new UpdateSettings { PublicKeys = settings.PublicKeys };
        if (fault == "file") manifest = manifest with { Package = manifest.Package with { Url = "file:///tmp/p.zip" } };
        // The envelope is read as a plain string dictionary so that algorithm, keyId and payload
        // can be changed after signing.
        var envelope = JsonSerializer.Deserialize<Dictionary<string, string>>(release.Envelope(manifest))!;
        if (fault == "algorithm") envelope["algorithm"] = "RSA_SHA256";
        if (fault == "keyId") envelope["keyId"] = "other";
        if (fault == "signature")
        {
            var payload = Convert.FromBase64String(envelope["payload"]);
            // One bit of the payload is flipped after signing while the signature stays as it was,
            // so the signature check must fail.
            payload[^2] ^= 1;
            envelope["payload"] = Convert.ToBase64String(payload);
        }
        Assert.Throws<UpdateSecurityException>(() => UpdateSecurity.VerifyManifest(JsonSerializer.SerializeToUtf8Bytes(envelope), settings));
    }

    [Fact]
    public void OnlyP256KeysSign()
    {
        using var release = new Release();
        // CreateSignedEnvelope refuses a P-384 key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.Throws<UpdateSecurityException>(() => UpdateSecurity.CreateSignedEnvelope(release.Manifest("https://x/p.zip"), "main", key));
    }
}

public sealed class UpdateSettingsTests
{
    [Fact]
    public void InstallRootAboveAnAppFolderComesFirstAndKeysTakeBothForms()
    {
        var root = Directory.CreateTempSubdirectory("settings-").FullName;
        var app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        File.WriteAllText(Path.Combine(root, "update-settings.json"), """{ "channel": "beta", "publicKeys": { "a": "PEM-A", "b": { "value": "PEM-B" } } }""");
        File.WriteAllText(Path.Combine(app, "update-settings.json"), """{ "channel": "app" }""");
        // LoadFromApplicationBaseDirectory takes the settings file in the app folder's parent, the
        // install root, ahead of the one in the app folder. A public key may be a plain string or
        // an object with a value property. RequireAuthenticode is true when the file doesn't set
        // it.
        var settings = UpdateSettings.LoadFromApplicationBaseDirectory(app);
        Assert.Equal("beta", settings.Channel);
        Assert.Equal("PEM-B", settings.PublicKeys["b"]);
        Assert.True(settings.RequireAuthenticode);
        File.Delete(Path.Combine(root, "update-settings.json"));
        // Once the root file is gone, the app folder's own file is used; a folder with no settings
        // file at all gives the default channel stable.
        Assert.Equal("app", UpdateSettings.LoadFromApplicationBaseDirectory(app).Channel);
        Assert.Equal("stable", UpdateSettings.Load(Path.Combine(root, "missing")).Channel);
    }

    /// <summary>
    /// An array, a non-string value, an object without value, or a blank string as a public key
    /// each make Load throw JsonException.
    /// </summary>
    [Theory]
    [InlineData("""{ "publicKeys": [] }""")]
    [InlineData("""{ "publicKeys": { "a": 5 } }""")]
    [InlineData("""{ "publicKeys": { "a": { "key": "PEM" } } }""")]
    [InlineData("""{ "publicKeys": { "a": " " } }""")]
    public void OtherPublicKeyFormsAreRefused(string json)
    {
        var folder = Directory.CreateTempSubdirectory("settings-").FullName;
        File.WriteAllText(Path.Combine(folder, "update-settings.json"), json);
        Assert.Throws<JsonException>(() => UpdateSettings.Load(folder));
    }
}

public sealed class DownloadTests
{
    /// <summary>
    /// StageAsync fetches and verifies the manifest, then downloads and stages the package under
    /// the install root's .update folder. Progress reports may arrive from another thread, so the
    /// list is locked on each add.
    /// </summary>
    private static async Task<(string Staging, List<UpdateProgress> Progress)> StageAsync(UpdateClient client, string installRoot, UpdateOperationControl? control = null)
    {
        var progress = new List<UpdateProgress>();
        var verified = await client.GetManifestAsync();
        var staging = await client.DownloadAndStageAsync(verified, Path.Combine(installRoot, ".update"), new InlineProgress<UpdateProgress>(value => { lock (progress) progress.Add(value); }), default, control);
        return (staging, progress);
    }

    [Fact]
    public async Task StagesFromLoopbackWithTheTokenUncachedAndResumesAPartial()
    {
        using var release = new Release(size: 64 * 1024);
        using var server = new LoopbackServer();
        server.Bodies["/manifest.json"] = release.Envelope(release.Manifest(server.BaseUrl + "package.zip"));
        server.Bodies["/package.zip"] = release.PackageBytes;
        var installRoot = Directory.CreateTempSubdirectory("install-").FullName;
        var downloads = Directory.CreateDirectory(Path.Combine(installRoot, ".update", "downloads")).FullName;
        // A 1000-byte .partial file named after the version is left in downloads, so the client
        // resumes from it and sends Range bytes=1000-, checked below.
        File.WriteAllBytes(Path.Combine(downloads, "1.1.0.zip.partial"), release.PackageBytes[..1000]);
        using var client = new UpdateClient(release.Settings(server.BaseUrl + "manifest.json", token: "secret"));

        var (staging, progress) = await StageAsync(client, installRoot);

        // The package is staged under .update/staging in a folder that starts with 1.1.0- and
        // holds the entry point inside app.
        Assert.True(File.Exists(Path.Combine(staging, "app", "QuataNoLauncher.exe")));
        Assert.StartsWith(Path.Combine(installRoot, ".update", "staging", "1.1.0-"), staging);
        // The distinct stages must appear in this order, and all four must appear.
        Assert.Equal(new[] { "downloading", "verifying", "extracting", "ready" }, progress.Select(value => value.Stage).Distinct());
        var manifestRequest = server.Requests[0];
        // The manifest request must bypass caches, and every request to this server carries the
        // configured token.
        Assert.Equal("no-cache", manifestRequest.Headers["Cache-Control"]);
        Assert.All(server.Requests, request => Assert.Equal("Bearer secret", request.Headers["Authorization"]));
        Assert.Equal("bytes=1000-", server.Requests[1].Headers["Range"]);
    }

    [Fact]
    public async Task AServerThatIgnoresRangeRestartsTheFile()
    {
        using var release = new Release();
        // With HonourRange off the server always returns the whole body. The 100 zero bytes
        // already in the .partial file must be dropped rather than added to, or the hash check
        // would fail and staging would not finish.
        using var server = new LoopbackServer { HonourRange = false };
        server.Bodies["/m"] = release.Envelope(release.Manifest(server.BaseUrl + "p"));
        server.Bodies["/p"] = release.PackageBytes;
        var installRoot = Directory.CreateTempSubdirectory("install-").FullName;
        var downloads = Directory.CreateDirectory(Path.Combine(installRoot, ".update", "downloads")).FullName;
        File.WriteAllBytes(Path.Combine(downloads, "1.1.0.zip.partial"), new byte[100]);
        using var client = new UpdateClient(release.Settings(server.BaseUrl + "m"));
        var (staging, _) = await StageAsync(client, installRoot);
        Assert.True(Directory.Exists(staging));
    }

    [Fact]
    public async Task AVerifiedLeftoverIsReusedAndABadOneFetchedAgain()
    {
        using var release = new Release();
        using var server = new LoopbackServer();
        server.Bodies["/m"] = release.Envelope(release.Manifest(server.BaseUrl + "p"));
        server.Bodies["/p"] = release.PackageBytes;
        var installRoot = Directory.CreateTempSubdirectory("install-").FullName;
        var package = Path.Combine(Directory.CreateDirectory(Path.Combine(installRoot, ".update", "downloads")).FullName, "1.1.0.zip");
        using var client = new UpdateClient(release.Settings(server.BaseUrl + "m"));

        // A complete, matching package already in downloads is reused without any request for the
        // package.
        File.WriteAllBytes(package, release.PackageBytes);
        await StageAsync(client, installRoot);
        Assert.DoesNotContain(server.Requests, request => request.Url!.AbsolutePath == "/p");

        // A ten-byte file in the same place fails verification, so the package is fetched again
        // and the file on disk ends up equal to the real package.
        File.WriteAllBytes(package, new byte[10]);
        await StageAsync(client, installRoot);
        Assert.Contains(server.Requests, request => request.Url!.AbsolutePath == "/p");
        Assert.Equal(release.PackageBytes, File.ReadAllBytes(package));
    }

    [Fact]
    public async Task TheTokenIsNotSentToAnotherOrigin()
    {
        using var release = new Release();
        using var server = new LoopbackServer();
        using var other = new LoopbackServer();
        // The package sits on a second loopback server, which is a different origin. With a token
        // configured, staging is refused and that server receives no request at all.
        server.Bodies["/m"] = release.Envelope(release.Manifest(other.BaseUrl + "p"));
        other.Bodies["/p"] = release.PackageBytes;
        using var client = new UpdateClient(release.Settings(server.BaseUrl + "m", token: "secret"));
        await Assert.ThrowsAsync<UpdateSecurityException>(() => StageAsync(client, Directory.CreateTempSubdirectory("install-").FullName));
        Assert.Empty(other.Requests);
    }

    [Fact]
    public async Task FromFileUrisAuthenticodeOrAMissingEntryPointRefusesStaging()
    {
        // This release's manifest names other.exe as its entry point, and staging is expected to
        // be refused for it even over file URIs.
        using var release = new Release(entryPoint: "other.exe");
        var manifestPath = Path.Combine(release.Folder, "manifest.json");
        File.WriteAllBytes(manifestPath, release.Envelope(release.Manifest(new Uri(release.PackagePath).AbsoluteUri)));
        var installRoot = Directory.CreateTempSubdirectory("install-").FullName;
        using (var client = new UpdateClient(release.Settings(new Uri(manifestPath).AbsoluteUri)))
            await Assert.ThrowsAsync<UpdateSecurityException>(() => StageAsync(client, installRoot));

        using var signed = new Release();
        File.WriteAllBytes(manifestPath, signed.Envelope(signed.Manifest(new Uri(signed.PackagePath).AbsoluteUri)));
        // Requiring Authenticode also refuses this package; afterwards the staging folder has no
        // subfolders, so neither failed attempt leaves one behind.
        using (var client = new UpdateClient(signed.Settings(new Uri(manifestPath).AbsoluteUri, authenticode: true)))
            await Assert.ThrowsAsync<UpdateSecurityException>(() => StageAsync(client, installRoot));
        Assert.Empty(Directory.GetDirectories(Path.Combine(installRoot, ".update", "staging")));
        // The same signed release over file URIs without the Authenticode requirement stages.
        using (var client = new UpdateClient(signed.Settings(new Uri(manifestPath).AbsoluteUri)))
            Assert.True(Directory.Exists((await StageAsync(client, installRoot)).Staging));
    }

    [Fact]
    public async Task ThrottlingAndPauseHoldTheDownloadBack()
    {
        using var release = new Release(size: 200 * 1024);
        using var server = new LoopbackServer();
        server.Bodies["/m"] = release.Envelope(release.Manifest(server.BaseUrl + "p"));
        server.Bodies["/p"] = release.PackageBytes;
        // 200 KiB at 100 KiB/s needs about two seconds. The 500 ms pause comes on top, and
        // checking for at least 1.8 s leaves some slack for timing.
        using var client = new UpdateClient(release.Settings(server.BaseUrl + "m", bytesPerSecond: 100 * 1024));
        var control = new UpdateOperationControl();
        // Pause returns true because it changes the state; the download is paused before it starts
        // and must not finish while paused.
        Assert.True(control.Pause());
        var clock = Stopwatch.StartNew();
        var stage = StageAsync(client, Directory.CreateTempSubdirectory("install-").FullName, control);
        await Task.Delay(500);
        Assert.False(stage.IsCompleted);
        Assert.True(control.Resume());
        await stage;
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.8), clock.Elapsed.ToString());
    }
}

public sealed class SafeUnzipTests
{
    /// <summary>
    /// Entries are written in the given order under the given names, and the same name may be used
    /// twice, as the duplicate case needs.
    /// </summary>
    private static string Zip(params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("zip-").FullName, "a.zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
            using (var stream = archive.CreateEntry(name).Open()) stream.Write(data);
        return path;
    }

    /// <summary>
    /// The rows cover a parent step, an absolute path, an empty segment, a dot segment, a
    /// drive-relative path, a trailing dot, a reserved device name and an empty string.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData("/etc/passwd")]
    [InlineData("a//b")]
    [InlineData("a/./b")]
    [InlineData("C:x")]
    [InlineData("name.")]
    [InlineData("CON.txt")]
    [InlineData("")]
    public void UnsafeRelativePathsAreRefused(string path) =>
        Assert.Throws<UpdateSecurityException>(() => FileSystemSafety.ValidateRelativePath(path));

    [Fact]
    public async Task ExtractsWithProgressAndPathsStayUnderTheRoot()
    {
        var root = Directory.CreateTempSubdirectory("extract-").FullName;
        var reports = new List<(long, long)>();
        // The total limit is 100 bytes, and the last progress report is (15, 15): the 10 and 5
        // bytes of the two entries, out of 15.
        await FileSystemSafety.ExtractZipSafelyAsync(Zip(("app/a.txt", new byte[10]), ("b.txt", new byte[5])), root, 100, progress: new InlineProgress<(long, long)>(reports.Add));
        Assert.Equal((15L, 15L), reports[^1]);
        Assert.Equal(Path.Combine(root, "app", "a.txt"), FileSystemSafety.ResolveUnderRoot(root, "app/a.txt"));
        Assert.True(FileSystemSafety.IsUnderRoot(root, Path.Combine(root, "app")));
        // IsUnderRoot is strict: a sibling whose name shares the root as a prefix, and the root
        // itself, are both outside.
        Assert.False(FileSystemSafety.IsUnderRoot(root, root + "x"));
        Assert.False(FileSystemSafety.IsUnderRoot(root, root));
        FileSystemSafety.TryDeleteDirectory(root);
        Assert.False(Directory.Exists(root));
    }

    public static TheoryData<string> Archives => new() { "entries", "size", "duplicate", "escape", "ratio" };

    [Theory]
    [MemberData(nameof(Archives))]
    public async Task HostileArchivesAreRefused(string kind)
    {
        var root = Directory.CreateTempSubdirectory("extract-").FullName;
        // The defaults are generous, so each case breaks exactly one limit: three entries against
        // two, 100 bytes against 99, a repeated name, a parent step, and 11 MiB of zeros against a
        // ratio of 10.
        Task Extract(string zip, long maximum = 1 << 30, int entries = 10, double ratio = 1000) =>
            FileSystemSafety.ExtractZipSafelyAsync(zip, root, maximum, entries, ratio);
        Func<Task> action = kind switch
        {
            "entries" => () => Extract(Zip(("a", [1]), ("b", [2]), ("c", [3])), entries: 2),
            "size" => () => Extract(Zip(("a", new byte[100])), maximum: 99),
            "duplicate" => () => Extract(Zip(("a", [1]), ("a", [2]))),
            "escape" => () => Extract(Zip(("../evil", [1]))),
            _ => () => Extract(Zip(("big", new byte[11 * 1024 * 1024])), ratio: 10),
        };
        // A repeated name surfaces as IOException, while every other case throws
        // UpdateSecurityException.
        if (kind == "duplicate") await Assert.ThrowsAsync<IOException>(action);
        else await Assert.ThrowsAsync<UpdateSecurityException>(action);
    }
}

public sealed class SwapTests
{
    /// <summary>
    /// The install folder holds old.txt and the setup program, and the staging folder under
    /// .update/staging holds new.txt. The backup path is returned but not created.
    /// </summary>
    private static (string Install, string Staging, string Backup) Layout()
    {
        var install = Directory.CreateTempSubdirectory("swap-").FullName;
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        File.WriteAllText(Path.Combine(install, "RealLauncher.Setup.exe"), "setup");
        var staging = Directory.CreateDirectory(Path.Combine(install, ".update", "staging", "1")).FullName;
        File.WriteAllText(Path.Combine(staging, "new.txt"), "new");
        return (install, staging, Path.Combine(install, ".update", "backups", "1"));
    }

    [Fact]
    public void ApplyThenRollbackRestoresTheOldFiles()
    {
        var (install, staging, backup) = Layout();
        var transaction = new UpdateTransaction();
        // After Apply the staged file is in place, the old one is in the backup, the setup program
        // has stayed in the install folder, and the transaction journal has been removed.
        transaction.Apply(install, staging, backup);
        Assert.True(File.Exists(Path.Combine(install, "new.txt")));
        Assert.True(File.Exists(Path.Combine(backup, "old.txt")));
        Assert.True(File.Exists(Path.Combine(install, "RealLauncher.Setup.exe")));
        Assert.False(File.Exists(Path.Combine(install, ".update", "transaction.json")));

        // Rollback brings the old file back and moves the newly installed one under .update/failed
        // instead of deleting it.
        transaction.Rollback(install, backup);
        Assert.True(File.Exists(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(install, "new.txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(install, ".update", "failed"), "new.txt", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("backingUp")]
    [InlineData("installing")]
    public void RecoverIncompleteUndoesAnInterruptedApply(string phase)
    {
        // An Apply that stopped part-way is simulated: the moves for the given phase are done by
        // hand, then the journal is written with the phase, the roots and the names.
        var (install, staging, backup) = Layout();
        Directory.CreateDirectory(backup);
        File.Move(Path.Combine(install, "old.txt"), Path.Combine(backup, "old.txt"));
        if (phase == "installing") File.Move(Path.Combine(staging, "new.txt"), Path.Combine(install, "new.txt"));
        File.WriteAllText(Path.Combine(install, ".update", "transaction.json"), JsonSerializer.Serialize(new
        {
            phase, installRoot = install, stagingRoot = staging, backupRoot = backup,
            backupNames = new[] { "old.txt" }, stagingNames = new[] { "new.txt" },
        }));
        // RecoverIncomplete must undo either phase: old.txt back with its content, new.txt gone,
        // and the journal removed.
        new UpdateTransaction().RecoverIncomplete(install);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "old.txt")));
        Assert.False(File.Exists(Path.Combine(install, "new.txt")));
        Assert.False(File.Exists(Path.Combine(install, ".update", "transaction.json")));
    }

    [Fact]
    public void RootsOutsideTheUpdateFolderAreRefused()
    {
        var (install, staging, _) = Layout();
        var outside = Directory.CreateTempSubdirectory("outside-").FullName;
        var transaction = new UpdateTransaction();
        // A staging or backup folder outside the install root's .update folder is refused,
        // including for Rollback, before anything moves, so old.txt stays in place.
        Assert.Throws<UpdateSecurityException>(() => transaction.Apply(install, outside, Path.Combine(install, ".update", "b")));
        Assert.Throws<UpdateSecurityException>(() => transaction.Apply(install, staging, outside));
        Assert.Throws<UpdateSecurityException>(() => transaction.Rollback(install, outside));
        Assert.True(File.Exists(Path.Combine(install, "old.txt")));
    }
}

public sealed class StateAndMaintenanceTests
{
    [Fact]
    public void StateStoreWritesAndFallsBackOnAMissingOrBrokenFile()
    {
        var root = Directory.CreateTempSubdirectory("state-").FullName;
        // With no version.json, Read falls back to the given version, the stable channel and
        // DateTimeOffset.MinValue.
        Assert.Equal(new InstalledVersionState("1.0.0", "stable", DateTimeOffset.MinValue), UpdateStateStore.Read(root, "1.0.0"));
        var state = new InstalledVersionState("2.0.0", "beta", DateTimeOffset.UtcNow, "1.0.0", "backup");
        UpdateStateStore.Write(root, state);
        // Write then Read gives back an equal record. A broken file falls back in the same way as
        // a missing one.
        Assert.Equal(state, UpdateStateStore.Read(root, "0.0.0"));
        File.WriteAllText(Path.Combine(root, "version.json"), "{ broken");
        Assert.Equal("0.0.1", UpdateStateStore.Read(root, "0.0.1").Version);
    }

    /// <summary>
    /// The path is under .update, and a trailing slash means a folder. The last-write time is set
    /// back by age so that cleanup sees the entry as that old.
    /// </summary>
    private static string Entry(string root, string path, TimeSpan age, int bytes = 0)
    {
        var full = Path.Combine(root, ".update", path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        if (path.EndsWith('/')) Directory.CreateDirectory(full); else File.WriteAllBytes(full, new byte[bytes]);
        if (path.EndsWith('/')) Directory.SetLastWriteTimeUtc(full, DateTime.UtcNow - age); else File.SetLastWriteTimeUtc(full, DateTime.UtcNow - age);
        return full;
    }

    [Fact]
    public void CleanupKeepsEachAreaForItsAgeAndTheTwoNewestBackups()
    {
        var root = Directory.CreateTempSubdirectory("cleanup-").FullName;
        // Staging entries of 8 and 6 days and failed entries of 15 and 13 days sit on either side
        // of each area's age limit. A runner log of 3 days is removed, and of backups aged one to
        // four days the two newest stay.
        var oldStaging = Entry(root, "staging/a/", TimeSpan.FromDays(8));
        var newStaging = Entry(root, "staging/b/", TimeSpan.FromDays(6));
        var oldFailed = Entry(root, "failed/a/", TimeSpan.FromDays(15));
        var newFailed = Entry(root, "failed/b/", TimeSpan.FromDays(13));
        var oldRunner = Entry(root, "runner/x.log", TimeSpan.FromDays(3));
        var backups = Enumerable.Range(1, 4).Select(day => Entry(root, $"backups/{day}/", TimeSpan.FromDays(day))).ToArray();
        UpdateMaintenance.Cleanup(root);
        Assert.False(Directory.Exists(oldStaging) || Directory.Exists(oldFailed) || File.Exists(oldRunner));
        Assert.True(Directory.Exists(newStaging) && Directory.Exists(newFailed));
        Assert.Equal(new[] { true, true, false, false }, backups.Select(Directory.Exists));
    }

    [Fact]
    public void CleanupGameUpdatesReclaimsAllButRecentPartials()
    {
        var root = Directory.CreateTempSubdirectory("game-").FullName;
        // The returned count is bytes reclaimed: the 100-byte backup file, the 10-byte finished
        // download and the 3-byte partial two hours old make 113. The 5-minute partial is under
        // the one-hour limit and stays.
        Entry(root, "backups/1/file", TimeSpan.Zero, 100);
        Entry(root, "downloads/done.zip", TimeSpan.Zero, 10);
        var recent = Entry(root, "downloads/new.zip.partial", TimeSpan.FromMinutes(5), 7);
        Entry(root, "downloads/old.zip.partial", TimeSpan.FromHours(2), 3);
        Assert.Equal(113, UpdateMaintenance.CleanupGameUpdates(root, TimeSpan.FromHours(1)));
        Assert.True(File.Exists(recent));
        // With the default age the 5-minute partial is reclaimed as well, giving 7.
        Assert.Equal(7, UpdateMaintenance.CleanupGameUpdates(root));
    }

    [Fact]
    public async Task WaitForExitReturnsOnExitAndThrowsOnTimeout()
    {
        using var sleeper = Process.Start("sleep", "30");
        // A 200 ms timeout on a running process throws an OperationCanceledException or a type
        // derived from it. After the kill the wait returns, and process id 0 with a zero timeout
        // returns without throwing.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessUtilities.WaitForExitAsync(sleeper.Id, TimeSpan.FromMilliseconds(200)));
        sleeper.Kill();
        await ProcessUtilities.WaitForExitAsync(sleeper.Id, TimeSpan.FromSeconds(5));
        await ProcessUtilities.WaitForExitAsync(0, TimeSpan.Zero);
    }
}

public sealed class RestartArgumentTests
{
    /// <summary>
    /// Only the plain arguments, the protected blob and the health token vary; the other request
    /// fields are fixed.
    /// </summary>
    private static ApplyUpdateRequest Request(string[] plain, string? protectedArguments, string token) =>
        new("root", "staging", "backup", "app", "stable", "1.0.0", "1.1.0", token, 1, 45, "m", "p", plain, protectedArguments);

    [Fact]
    public void ProtectedArgumentsReadBackWithTheSameHealthToken()
    {
        string[] arguments = ["--game=one", "--distribution=steam"];
        // Protect returns Base64 whose decoded bytes don't contain the argument text. Read gives
        // the arguments back with the same token and plain arguments when there is no blob. A
        // different token throws CryptographicException, and plain arguments together with a blob
        // throw UpdateSecurityException.
        var protectedArguments = RestartArgumentProtection.Protect(arguments, "token");
        Assert.DoesNotContain("--game", Encoding.UTF8.GetString(Convert.FromBase64String(protectedArguments)));
        Assert.Equal(arguments, RestartArgumentProtection.Read(Request([], protectedArguments, "token")));
        Assert.Equal(arguments, RestartArgumentProtection.Read(Request(arguments, null, "token")));
        Assert.ThrowsAny<CryptographicException>(() => RestartArgumentProtection.Read(Request([], protectedArguments, "other")));
        Assert.Throws<UpdateSecurityException>(() => RestartArgumentProtection.Read(Request(["x"], protectedArguments, "token")));
    }

    [Fact]
    public void TooManyOrTooLongArgumentsAreRefused()
    {
        // 65 arguments, one argument of 16 KiB plus one character, and a protected blob of 65,540
        // characters are each refused.
        Assert.Throws<UpdateSecurityException>(() => RestartArgumentProtection.Protect(Enumerable.Repeat("a", 65).ToArray(), "t"));
        Assert.Throws<UpdateSecurityException>(() => RestartArgumentProtection.Protect([new string('a', 16 * 1024 + 1)], "t"));
        Assert.Throws<UpdateSecurityException>(() => RestartArgumentProtection.Read(Request([], new string('A', 65_540), "t")));
    }
}
