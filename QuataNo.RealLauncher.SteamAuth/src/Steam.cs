/*
 * Declares the cdecl entry points of the flat Steamworks C API in steam_api64, plus the constants
 * and message struct that manual callback dispatch needs. Program.cs calls them in order: init,
 * interface accessors and checks, manual dispatch, ticket request, then cancel and shutdown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class Steam
{
    internal const int Ok = 1;
    /// <summary>
    /// Callback id compared with CallbackMessage.Callback to pick out the ticket response; Ok is
    /// the matching success value for its result field.
    /// </summary>
    internal const int GetTicketForWebApiResponse = 168;

    /// <summary>
    /// Mirrors the native callback message: on 64-bit, Data sits at offset 8 after two ints and
    /// Size at 16, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CallbackMessage
    {
        public int User;
        public int Callback;
        public IntPtr Data;
        public int Size;
    }

    /// <summary>
    /// Returns 0 on success; on failure the native side writes a message into the buffer, which the
    /// caller sizes at 1024.
    /// </summary>
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SteamAPI_InitFlat(StringBuilder error);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SteamAPI_Shutdown();
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SteamAPI_SteamUser_v023();
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SteamAPI_SteamApps_v009();
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr SteamAPI_SteamUtils_v010();
    /// <summary>
    /// Native bool is one byte, so I1 is required; default bool marshaling expects four bytes.
    /// </summary>
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool SteamAPI_ISteamUser_BLoggedOn(IntPtr self);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint SteamAPI_ISteamUtils_GetAppID(IntPtr self);
    /// <summary>
    /// The [Out] attribute copies the filled buffer back; a return of 0 is treated by the caller as
    /// no install directory.
    /// </summary>
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint SteamAPI_ISteamApps_GetAppInstallDir(
        IntPtr self, uint appId, [Out] byte[] folder, uint size);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint SteamAPI_ISteamUser_GetAuthTicketForWebApi(
        IntPtr self, [MarshalAs(UnmanagedType.LPUTF8Str)] string identity);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SteamAPI_ISteamUser_CancelAuthTicket(IntPtr self, uint ticket);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SteamAPI_GetHSteamPipe();
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SteamAPI_ManualDispatch_Init();
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);
    /// <summary>
    /// Each true return must be paired with FreeLastCallback before the next call, and Data stays
    /// valid only until then.
    /// </summary>
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool SteamAPI_ManualDispatch_GetNextCallback(int pipe, out CallbackMessage callback);
    [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
}
