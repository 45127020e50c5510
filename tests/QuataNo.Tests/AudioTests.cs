/*
 * Exercises NativeAudioService against the test sound device. One helper reads the service's
 * private _mixer by reflection to see each input's volume. The other reads the default render
 * endpoint's first audio session, which holds the volume that the system mixer shows. The tests
 * check that music and notifications appear as inputs at their set volumes, that the session
 * volume and the master volume follow each other, and that Dispose closes the device.
 */
using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using QuataNo.RealLauncher.Application;

namespace QuataNo.Tests;

/// <summary>
/// NativeAudioService on the stand-in sound device and mixer. One audio session per process, so
/// these run one after another.
/// </summary>
public sealed class AudioTests
{
    /// <summary>
    /// Null once the service is disposed, as the last test checks.
    /// </summary>
    private static MixingSampleProvider? Mixer(NativeAudioService service) =>
        (MixingSampleProvider?)typeof(NativeAudioService).GetField("_mixer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service);

    /// <summary>
    /// Volumes appear as fractions of the percent set, so 40 gives 0.4f; the cast throws if any
    /// input is not a VolumeSampleProvider.
    /// </summary>
    private static float[] InputVolumes(NativeAudioService service) =>
        Mixer(service)!.MixerInputs.Cast<VolumeSampleProvider>().Select(input => input.Volume).ToArray();

    /// <summary>
    /// Takes session 0, which is correct only while this process has a single session;
    /// RefreshSessions runs first so that the session opened by the service's playback is listed.
    /// </summary>
    private static SimpleAudioVolume Mixer()
    {
        var manager = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioSessionManager;
        manager.RefreshSessions();
        return manager.Sessions[0].SimpleAudioVolume;
    }

    [Fact]
    public async Task MusicLoopsAtItsVolumeAndNotificationsPlayOverIt()
    {
        using var service = new NativeAudioService();
        service.StartBackgroundMusic(40);
        Assert.Equal(new[] { 0.4f }, InputVolumes(service));
        // A second start replaces the music input rather than adding another.
        service.StartBackgroundMusic(70);
        Assert.Equal(new[] { 0.7f }, InputVolumes(service));
        service.SetBackgroundMusicVolume(20);
        Assert.Equal(new[] { 0.2f }, InputVolumes(service));
        // The 1-second track keeps playing past its end; an ended input would leave the mixer.
        await Task.Delay(1500);
        Assert.Single(Mixer(service)!.MixerInputs);

        service.InitializeVolumeSettings(50, 20, 90);
        service.PlayNotification();
        Assert.Equal(new[] { 0.2f, 0.9f }, InputVolumes(service));
        var first = Mixer(service)!.MixerInputs.Last();
        // A notification started while the first one is still playing reuses that input instead of
        // stacking another. After 900 ms the first has ended and left, so a new input takes its
        // place and the count stays at two.
        service.PlayNotification();
        Assert.Same(first, Mixer(service)!.MixerInputs.Last());
        await Task.Delay(900);
        service.PlayNotification();
        Assert.NotSame(first, Mixer(service)!.MixerInputs.Last());
        Assert.Equal(2, Mixer(service)!.MixerInputs.Count());

        service.StopBackgroundMusic();
        Assert.Equal(new[] { 0.9f }, InputVolumes(service));
    }

    [Fact]
    public void TheSessionVolumeIsTheMasterVolumeBothWays()
    {
        using var service = new NativeAudioService();
        var changes = new List<MasterVolumeChangedEventArgs>();
        // The first playback opens this process's session.
        service.InitializeVolumeSettings(80, 50, 50);
        Mixer().Volume = 0.3f;
        // Returns the session volume as a percent, 0.3 giving 30, instead of the 80 passed in.
        Assert.Equal(30, service.InitializeVolumeSettings(80, 50, 50));
        // The handler locks the list, so events raised on another thread cannot corrupt it.
        service.MasterVolumeChanged += (_, change) => { lock (changes) changes.Add(change); };

        Mixer().Mute = true;
        service.ApplyVolumeSettings(65, 50, 50);
        // Applying settings writes the master volume into the session, 65 as 0.65f, and clears the
        // mute set above.
        Assert.Equal((0.65f, false), (Mixer().Volume, Mixer().Mute));
        // A change from outside the service, as Windows' mixer would make it.
        Mixer().Volume = 0.1f;
        Assert.Equal(new MasterVolumeChangedEventArgs(10, false), changes.Last());
    }

    [Fact]
    public void DisposeReleasesEverythingAndLaterCallsThrow()
    {
        var service = new NativeAudioService();
        service.StartBackgroundMusic(50);
        // Opened lists the devices currently open; the last one is the music's.
        var device = WaveOutEvent.Opened[^1];
        service.Dispose();
        Assert.DoesNotContain(device, WaveOutEvent.Opened);
        Assert.Null(Mixer(service));
        Assert.Throws<ObjectDisposedException>(() => service.PlayNotification());
        service.Dispose();
    }
}
