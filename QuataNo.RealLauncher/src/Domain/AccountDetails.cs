/*
 * Immutable account profile: email, display name, verification flag, linked identities, optional
 * avatar.
 */
namespace QuataNo.RealLauncher.Domain;

public sealed record AccountDetails(
    string Id,
    string Email,
    string DisplayName,
    bool EmailVerified,
    IReadOnlyList<AccountIdentitySummary> Identities,
    ProfileAvatar? Avatar = null);
