/*
 * Takes one nonzero app id, initializes Steam for it, and prints a single JSON line holding a
 * hex-encoded web API auth ticket and the app's install directory. It checks the logged-on user
 * and the app id, requests the ticket, then pumps callbacks by hand until the matching response
 * arrives or 30 seconds pass. Exit code 0 is success, 1 follows any exception and comes with a
 * JSON error line, and 2 means bad arguments with no output.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

return await Run(args).ConfigureAwait(false);

static async Task<int> Run(string[] args)
{
    if (args.Length != 1 || !uint.TryParse(args[0], out uint appId) || appId == 0)
        return 2;

    // Set before initialization, which reads SteamAppId to decide which app this process runs as.
    Environment.SetEnvironmentVariable("SteamAppId", appId.ToString());
    Environment.SetEnvironmentVariable("SteamGameId", appId.ToString());

    uint ticket = 0;
    IntPtr user = IntPtr.Zero;
    bool initialized = false;
    try
    {
        // Must be registered before the first Steam call so that steam_api64 loads from the
        // executable's own directory.
        NativeLibrary.SetDllImportResolver(typeof(Steam).Assembly, Resolve);

        var error = new StringBuilder(1024);
        if (Steam.SteamAPI_InitFlat(error) != 0)
            throw new InvalidOperationException("Steam 클라이언트에서 게임을 다시 실행해 주세요.");
        initialized = true;

        user = Steam.SteamAPI_SteamUser_v023();
        IntPtr apps = Steam.SteamAPI_SteamApps_v009();
        IntPtr utils = Steam.SteamAPI_SteamUtils_v010();
        if (user == IntPtr.Zero || apps == IntPtr.Zero || utils == IntPtr.Zero ||
            !Steam.SteamAPI_ISteamUser_BLoggedOn(user) || Steam.SteamAPI_ISteamUtils_GetAppID(utils) != appId)
            throw new InvalidOperationException("Steam 게임 계정을 확인할 수 없습니다.");

        var installPath = new byte[32768];
        if (Steam.SteamAPI_ISteamApps_GetAppInstallDir(apps, appId, installPath, (uint)installPath.Length) == 0)
            throw new InvalidOperationException("Steam 게임 설치 경로를 찾을 수 없습니다.");

        // Manual dispatch is enabled before the ticket request so that its response is queued on
        // the pipe polled below.
        Steam.SteamAPI_ManualDispatch_Init();
        int pipe = Steam.SteamAPI_GetHSteamPipe();
        ticket = Steam.SteamAPI_ISteamUser_GetAuthTicketForWebApi(user, "quatano");
        if (ticket == 0)
            throw new InvalidOperationException("Steam 인증 티켓을 발급하지 못했습니다.");

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string encoded = null;
        while (encoded is null)
        {
            timeout.Token.ThrowIfCancellationRequested();
            Steam.SteamAPI_ManualDispatch_RunFrame(pipe);
            while (Steam.SteamAPI_ManualDispatch_GetNextCallback(pipe, out var message))
            {
                try
                {
                    // Response layout: ticket handle at offset 0, result at 4, ticket length at 8,
                    // ticket bytes from 12. Skipped messages still reach the finally block,
                    // because each fetched callback must be freed before the next one is read.
                    if (message.Callback != Steam.GetTicketForWebApiResponse || message.Size < 12 ||
                        Marshal.ReadInt32(message.Data) != unchecked((int)ticket))
                        continue;

                    int result = Marshal.ReadInt32(message.Data, 4);
                    int length = Marshal.ReadInt32(message.Data, 8);
                    // Example: a 234-byte ticket needs a Size of at least 246, and below it
                    // becomes 468 hex characters.
                    if (result != Steam.Ok || length <= 0 || length > 2560 || message.Size < length + 12)
                        throw new InvalidOperationException("Steam 인증 티켓이 거부되었습니다.");
                    var bytes = new byte[length];
                    Marshal.Copy(message.Data + 12, bytes, 0, length);
                    encoded = Convert.ToHexString(bytes);
                    Array.Clear(bytes);
                }
                finally
                {
                    Steam.SteamAPI_ManualDispatch_FreeLastCallback(pipe);
                }
            }

            if (encoded is null)
                await Task.Delay(15, timeout.Token);
        }

        // If Steam wrote no NUL terminator, IndexOf returns -1 and GetString throws, which lands
        // in the catch block.
        string recorded = Encoding.UTF8.GetString(installPath, 0, Array.IndexOf(installPath, (byte)0));
        await Console.Out.WriteLineAsync(JsonSerializer.Serialize(new { ticket = encoded, installPath = recorded }));
        await Console.Out.FlushAsync();

        // Keeps the ticket valid until the caller sends a line, because finally cancels it; after
        // 45 seconds WaitAsync throws, so the catch block prints the error and returns 1.
        await Task.Run(() => Console.In.ReadLineAsync()).WaitAsync(TimeSpan.FromSeconds(45));
        return 0;
    }
    catch
    {
        await Console.Out.WriteLineAsync(
            "{\"error\":\"Steam 인증을 완료하지 못했습니다. Steam에서 다시 실행해 주세요.\"}");
        return 1;
    }
    finally
    {
        if (initialized)
        {
            if (ticket != 0 && user != IntPtr.Zero)
                Steam.SteamAPI_ISteamUser_CancelAuthTicket(user, ticket);
            Steam.SteamAPI_Shutdown();
        }
    }
}

static IntPtr Resolve(string name, System.Reflection.Assembly _, DllImportSearchPath? __)
{
    if (name != "steam_api64") return IntPtr.Zero;
    return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "steam_api64.dll"));
}
