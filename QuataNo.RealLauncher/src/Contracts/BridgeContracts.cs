/*
 * Declares immutable record shapes for bridge messages: a request naming a command with raw JSON
 * payload, a response with success flag, optional data and optional error, and payload records for
 * individual commands.
 */
using System.Text.Json;
using QuataNo.RealLauncher.Application;

namespace QuataNo.RealLauncher.Contracts;

/// <summary>
/// Payload stays an untyped JsonElement, so one request record can carry differently shaped data
/// per command.
/// </summary>
public sealed record BridgeRequest(int Version, string RequestId, string Command, JsonElement Payload);
/// <summary>
/// RequestId defaults to null, so an error can be built without one.
/// </summary>
public sealed record BridgeError(string Code, string Message, string? RequestId = null);
public sealed record BridgeResponse(int Version, string RequestId, bool Success, object? Data, BridgeError? Error);

public sealed record LoginPayload(string Email, string Password, bool Remember);
public sealed record GoogleLoginPayload(bool Remember);
public sealed record OpenLinkPayload(string Url);
public sealed record GameActionPayload(string GameId);
public sealed record SettingsUpdatePayload(LauncherUserSettings Settings);
public sealed record GameManagementPayload(string GameId);
public sealed record GameUninstallPayload(string GameId, bool Confirmed);
