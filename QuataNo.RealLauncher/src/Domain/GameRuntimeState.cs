/*
 * Immutable snapshot of whether the game with GameId is running or stopping.
 */
namespace QuataNo.RealLauncher.Domain;

public sealed record GameRuntimeState(
    string GameId,
    bool IsRunning,
    bool IsStopping);
