/*
 * Carries the new master volume as a percentage and the mute flag.
 */
namespace QuataNo.RealLauncher.Application;

public sealed record MasterVolumeChangedEventArgs(int VolumePercent, bool Muted);
