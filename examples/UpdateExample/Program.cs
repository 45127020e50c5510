// Updates an install as the product does: a package and a signed manifest are made here, then
// fetched, judged, staged, swapped in and recorded. Usage: UpdateExample [work folder]
using System.IO.Compression;
using System.Security.Cryptography;
using QuataNo.RealLauncher.Update;

// A named work folder must be missing or empty; without one, each run gets a new folder.
var work = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("quatano-update-example-").FullName;
if (Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any())
{
    Console.WriteLine($"the work folder is not empty: {work}");
    return 1;
}
var installRoot = Path.Combine(work, "install");
Directory.CreateDirectory(Path.Combine(installRoot, "app"));
File.WriteAllText(Path.Combine(installRoot, "app", "QuataNoLauncher.exe"), "launcher 1.0.0");
UpdateStateStore.Write(installRoot, new InstalledVersionState("1.0.0", "stable", DateTimeOffset.UtcNow));
Console.WriteLine($"install: {installRoot} at {UpdateStateStore.Read(installRoot, "0.0.0").Version}");

// The release side: a package, its hash, and a manifest signed with a fresh P-256 key.
var packageSource = Path.Combine(work, "release", "app");
Directory.CreateDirectory(packageSource);
File.WriteAllText(Path.Combine(packageSource, "QuataNoLauncher.exe"), "launcher 1.1.0");
var package = Path.Combine(work, "release-1.1.0.zip");
ZipFile.CreateFromDirectory(Path.Combine(work, "release"), package);
var sha256 = await UpdateSecurity.ComputeSha256Async(package);
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var manifest = new LauncherUpdateManifest(1, "real-launcher", "win-x64", "stable", "1.1.0", "1.0.0", false,
    DateTimeOffset.UtcNow, "https://example.invalid/notes", "app/QuataNoLauncher.exe",
    new UpdatePackage(new Uri(package).AbsoluteUri, new FileInfo(package).Length, sha256));
var manifestPath = Path.Combine(work, "manifest.json");
File.WriteAllBytes(manifestPath, UpdateSecurity.CreateSignedEnvelope(manifest, "example", key));
Console.WriteLine($"package: {package} sha256 {sha256}");

// The launcher side. Authenticode is a Windows check: it is off here.
var settings = new UpdateSettings
{
    Enabled = true,
    ManifestUrl = new Uri(manifestPath).AbsoluteUri,
    AllowInsecureLoopback = true,
    RequireAuthenticode = false,
    PublicKeys = new() { ["example"] = key.ExportSubjectPublicKeyInfoPem() },
};
using var client = new UpdateClient(settings);
var verified = await client.GetManifestAsync();
Console.WriteLine($"manifest: {verified.Manifest.Version} signed by {verified.KeyId}");
var installed = UpdateStateStore.Read(installRoot, "0.0.0");
var disposition = LauncherUpdatePolicy.Determine(installed.Version, verified.Manifest);
Console.WriteLine($"policy: {disposition}");
if (disposition == LauncherUpdateDisposition.None) return 0;

var updateRoot = Path.Combine(installRoot, ".update");
var staging = await client.DownloadAndStageAsync(verified, updateRoot,
    new InlineProgress<UpdateProgress>(progress => Console.WriteLine($"  {progress.Stage} {progress.Percent:0}%")));
Console.WriteLine($"staged: {staging}");
var backup = Path.Combine(updateRoot, "backups", installed.Version);
new UpdateTransaction().Apply(installRoot, staging, backup);
UpdateStateStore.Write(installRoot, new InstalledVersionState(verified.Manifest.Version, verified.Manifest.Channel, DateTimeOffset.UtcNow, installed.Version, backup));
Console.WriteLine($"applied: {File.ReadAllText(Path.Combine(installRoot, "app", "QuataNoLauncher.exe"))}, version.json {UpdateStateStore.Read(installRoot, "0.0.0").Version}");
return 0;
