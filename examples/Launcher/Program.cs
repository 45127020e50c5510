// The launcher's store launch as Steam or Epic starts it, against the backend stand-in:
//   QuataNoLauncher --game=<key> --distribution=steam [--game-arg=...]
//   QuataNoLauncher -AUTH_PASSWORD=<code> -AUTH_TYPE=exchangecode -epicapp=<artifact> --game=<key> --distribution=epic
// QUATANO_BACKEND names the stand-in (default http://127.0.0.1:5080/); QUATANO_EMAIL and
// QUATANO_PASSWORD sign in, which a store account's first launch needs to link it.
using QuataNo.RealLauncher;
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Contracts;
using QuataNo.RealLauncher.Infrastructure.Platform;
using QuataNo.RealLauncher.Infrastructure.Security;
using QuataNo.RealLauncher.Infrastructure.Services;

if (UpdateHealthReporter.TryReport(args))
{
    Console.WriteLine("health reported");
    return 0;
}
var backend = new Uri(Environment.GetEnvironmentVariable("QUATANO_BACKEND") ?? "http://127.0.0.1:5080/");
var options = new LauncherOptions(backend, backend, new Uri(backend, "games/"), "1.0.0", AllowInsecureLoopback: true);
var platform = new QuataNoPlatformClient(options);
var sessions = new AuthSessionService(new QuataNoServiceClient(options), new RefreshTokenStore());
StoreLaunchArguments? arguments;
try
{
    if (Environment.GetEnvironmentVariable("QUATANO_EMAIL") is { Length: > 0 } email)
    {
        var account = await sessions.LoginAsync(new LoginPayload(email, Environment.GetEnvironmentVariable("QUATANO_PASSWORD") ?? "", false), default);
        Console.WriteLine($"signed in: {account.DisplayName}");
    }
    else if (await sessions.RestoreAsync(default))
    {
        Console.WriteLine($"restored: {sessions.Account!.DisplayName}");
    }
    arguments = StoreLaunchArguments.Parse(args);
}
catch (Exception exception) when (exception is QuataNoApiException or ArgumentException)
{
    Console.WriteLine(exception.Message);
    return 1;
}

if (arguments is null)
{
    Console.WriteLine("no store launch arguments");
    return 2;
}
var coordinator = new StoreLaunchCoordinator(platform, sessions,
    new GameInstallationService(new GameLaunchOrchestrator(options, sessions, platform)));
await coordinator.ActivateAsync(arguments);
Console.WriteLine($"{coordinator.State.Stage}: {coordinator.State.Message}");
if (coordinator.State.Stage == "LINK_REQUIRED")
{
    Console.WriteLine($"linking to {coordinator.State.AccountName ?? "(signed out)"}");
    await coordinator.CompleteLinkAsync();
    Console.WriteLine($"{coordinator.State.Stage}: {coordinator.State.Message}");
}
if (coordinator.State.Stage != "RUNNING") return 1;

// The launcher keeps running while its game runs, and releases the store grant after the game
// ends: this stays up until a line arrives on its input.
Console.WriteLine("launcher running; a line on the input ends it");
Console.ReadLine();
return 0;
