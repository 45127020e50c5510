/*
 * Unit tests for launcher rules that need no backend: the encrypted refresh-token file, the
 * registry of installed games, the external-link policy and the update health report. Each test
 * works in its own temp folders, so the tests can run in any order.
 */
using QuataNo.RealLauncher;
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Infrastructure.Security;

namespace QuataNo.Tests;

public sealed class LauncherRulesTests
{
    [Fact]
    public async Task RefreshTokenStoreSavesReadsDeletesAndDropsADamagedFile()
    {
        var folder = Directory.CreateTempSubdirectory("tokens-").FullName;
        var store = new RefreshTokenStore(folder, migrateLegacyData: false);
        await store.SaveAsync("refresh-1", default);
        // The file on disk must not contain the token as plain text.
        Assert.DoesNotContain("refresh-1", File.ReadAllText(Path.Combine(folder, "session.dat")));
        Assert.Equal("refresh-1", await store.ReadAsync(default));
        var bytes = File.ReadAllBytes(Path.Combine(folder, "session.dat"));
        // Flipping one bit in the last byte makes the file fail to read back. ReadAsync is then
        // expected to return null and remove the damaged file, not throw.
        bytes[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(folder, "session.dat"), bytes);
        Assert.Null(await store.ReadAsync(default));
        Assert.False(File.Exists(Path.Combine(folder, "session.dat")));
        await store.SaveAsync("refresh-2", default);
        // Delete removes the saved token, so the next read finds nothing and returns null.
        store.Delete();
        Assert.Null(await store.ReadAsync(default));
    }

    [Fact]
    public void RegistryRegistersFindsForgetsAndRefusesBaseFolders()
    {
        var data = Directory.CreateTempSubdirectory("registry-").FullName;
        var library = Directory.CreateTempSubdirectory("library-").FullName;
        var game = Directory.CreateDirectory(Path.Combine(library, "Spacewar")).FullName;
        var registry = new GameInstallationRegistry(data);
        // Register refuses a folder with no installation.json. Writing an empty JSON object into
        // the folder is enough for it to be accepted on the next call.
        Assert.Throws<InvalidDataException>(() => registry.Register("spacewar", "Spacewar", game));
        File.WriteAllText(Path.Combine(game, "installation.json"), "{}");
        registry.Register("spacewar", "Spacewar", game);
        // A new registry over the same data folder finds the entry, which shows that Register
        // persists it to disk.
        Assert.Equal(game, new GameInstallationRegistry(data).Find("spacewar"));
        Assert.Equal("Spacewar", registry.All.Single().Title);
        registry.Forget("spacewar");
        Assert.Null(registry.Find("spacewar"));
        // ValidateRoot refuses the filesystem root, the user profile folder and relative paths,
        // each with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => GameInstallationRegistry.ValidateRoot("/"));
        Assert.Throws<InvalidDataException>(() => GameInstallationRegistry.ValidateRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.Throws<InvalidDataException>(() => GameInstallationRegistry.ValidateRoot("relative/games"));
    }

    [Fact]
    public void LinksOptionsAndHealthReportsFollowTheirRules()
    {
        // The allowed hosts come from LauncherOptions.Load. https on an allowed host or on its
        // subdomain passes. A plain http URL, a host that only ends with the same text, and a URL
        // carrying user info are all refused.
        var links = new ExternalLinkPolicy(LauncherOptions.Load());
        Assert.True(links.IsAllowed(new Uri("https://www.gameportal.example/news")));
        Assert.True(links.IsAllowed(new Uri("https://shop.games-portal.example/")));
        Assert.False(links.IsAllowed(new Uri("http://www.gameportal.example/")));
        Assert.False(links.IsAllowed(new Uri("https://evilgames-portal.example/")));
        Assert.False(links.IsAllowed(new Uri("https://user@www.gameportal.example/")));

        var root = Directory.CreateTempSubdirectory("health-").FullName;
        var ok = Path.Combine(root, ".update", "health", "run.ok");
        // TryReport writes the file only when it is named run.ok and sits in .update/health under
        // the install root. A run.ok anywhere else, a different name, or a flag with no value
        // following it each make it return false.
        Assert.True(UpdateHealthReporter.TryReport(["--update-health-file", ok, "--update-install-root", root]));
        Assert.True(File.Exists(ok));
        Assert.False(UpdateHealthReporter.TryReport(["--update-health-file", Path.Combine(root, "run.ok"), "--update-install-root", root]));
        Assert.False(UpdateHealthReporter.TryReport(["--update-health-file", Path.Combine(root, ".update", "health", "run.txt"), "--update-install-root", root]));
        Assert.False(UpdateHealthReporter.TryReport(["--update-install-root", root, "--update-health-file"]));
    }
}
