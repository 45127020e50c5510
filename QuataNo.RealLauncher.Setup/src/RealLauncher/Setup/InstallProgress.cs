/*
 * Pairs an install completion percentage with a status message.
 */
namespace QuataNo.RealLauncher.Setup;

sealed record InstallProgress(int Percent, string Message);
