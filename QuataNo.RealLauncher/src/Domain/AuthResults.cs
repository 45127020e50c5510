/*
 * Immutable records carrying friend, chat, AI and presence-stream results; value equality comes
 * from the record type, and no field can change after construction.
 */
using System;

namespace QuataNo.RealLauncher.Domain;

public sealed record FriendRequestSummary(
    string RequestId,
    string AccountId,
    string DisplayName,
    DateTimeOffset CreatedAt,
    ProfileAvatar? Avatar = null);

public sealed record BlockedFriendSummary(
    string AccountId,
    string DisplayName,
    DateTimeOffset BlockedAt);

public sealed record FriendRequestResult(
    string RequestId,
    string Status,
    bool? Accepted = null);

public sealed record FriendCodeResult(string Code);

public sealed record ChatSession(
    string Token,
    string Scope,
    string PeerId,
    string ApiBaseUrl,
    int ExpiresInSeconds);

public sealed record AiSession(
    string Token,
    string ApiBaseUrl,
    string WebsocketUrl,
    int ExpiresInSeconds)
{
    /// <summary>
    /// Platform is not a constructor parameter: it defaults to "launcher" and can be changed only
    /// in an object initializer or a with expression.
    /// </summary>
    public string Platform { get; init; } = "launcher";
}

public sealed record PresenceStreamTicket(string Ticket, int ExpiresInSeconds);

public sealed record PresenceStreamSession(string StreamUrl, int ExpiresInSeconds);
