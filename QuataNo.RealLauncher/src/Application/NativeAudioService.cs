/*
 * Plays the launcher's embedded MP3 sounds through one NAudio mixer and links the process to its
 * Windows audio session for master volume. A looping background track and a one-shot notification
 * are each converted to 44.1 kHz stereo float, given a volume stage and added as mixer inputs. The
 * mixer feeds a WaveOutEvent that is created on first need and keeps running even with no inputs.
 * Once output is playing, the service finds this process's session on the default render device,
 * reads and sets its volume, and forwards session volume changes as MasterVolumeChanged. Every
 * public method holds one lock, and Dispose releases everything.
 */
using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace QuataNo.RealLauncher.Application;

public sealed class NativeAudioService : IDisposable
{
    private static readonly Assembly LauncherAssembly = typeof(NativeAudioService).Assembly;
    private const int MixerSampleRate = 44100;
    private const int MixerChannels = 2;
    private const string BackgroundMusicFileName = "background_01.mp3";
    private const string NotificationFileName = "quatano-notification.mp3";
    /// <summary>
    /// Guards every field below. Disconnect cleanup from the session callback comes back in through
    /// this lock by way of the thread pool.
    /// </summary>
    private readonly object _sync = new();
    private WaveOutEvent? _output;
    private MixingSampleProvider? _mixer;
    private Mp3FileReader? _backgroundReader;
    private LoopStream? _backgroundLoop;
    private VolumeSampleProvider? _backgroundInput;
    private Mp3FileReader? _notificationReader;
    private VolumeSampleProvider? _notificationInput;
    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _outputDevice;
    private AudioSessionManager? _sessionManager;
    private AudioSessionControl? _sessionControl;
    private SimpleAudioVolume? _sessionVolume;
    private SessionEventsHandler? _sessionEvents;
    /// <summary>
    /// The percentages are kept separately so a volume can be set before its source exists and then
    /// applied when the source is created.
    /// </summary>
    private int _backgroundVolumePercent = 50;
    private int _notificationVolumePercent = 50;
    /// <summary>
    /// Starts at MinValue so the first notification always passes the 800 ms throttle.
    /// </summary>
    private DateTimeOffset _lastNotificationAt = DateTimeOffset.MinValue;
    private bool _disposed;

    public event EventHandler<MasterVolumeChangedEventArgs>? MasterVolumeChanged;

    /// <summary>
    /// If the track is already playing, only its volume changes. Otherwise a new reader, loop and
    /// volume stage are built and added. EnsureOutput runs first, which is why _mixer can be used
    /// with the null-forgiving operator below.
    /// </summary>
    public void StartBackgroundMusic(int volumePercent)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _backgroundVolumePercent = ClampVolume(volumePercent);
            EnsureOutput();
            if (_backgroundInput is not null)
            {
                _backgroundInput.Volume = ToVolume(_backgroundVolumePercent);
                return;
            }

            _backgroundReader = CreateMp3Reader(BackgroundMusicFileName);
            _backgroundLoop = new LoopStream(_backgroundReader);
            _backgroundInput = new VolumeSampleProvider(NormalizeForMixer(_backgroundLoop))
            {
                Volume = ToVolume(_backgroundVolumePercent)
            };
            _mixer!.AddMixerInput(_backgroundInput);
        }
    }

    /// <summary>
    /// With no music playing, this only stores the percentage for StartBackgroundMusic to use
    /// later.
    /// </summary>
    public void SetBackgroundMusicVolume(int volumePercent)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _backgroundVolumePercent = ClampVolume(volumePercent);
            if (_backgroundInput is not null)
            {
                _backgroundInput.Volume = ToVolume(_backgroundVolumePercent);
            }
        }
    }

    /// <summary>
    /// Reads the master volume instead of writing it, so the launcher starts from the level Windows
    /// already has for this session. Returns the clamped fallback when no session can be attached.
    /// </summary>
    public int InitializeVolumeSettings(
        int fallbackMasterVolumePercent,
        int backgroundMusicVolumePercent,
        int notificationSoundVolumePercent)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _backgroundVolumePercent = ClampVolume(backgroundMusicVolumePercent);
            _notificationVolumePercent = ClampVolume(notificationSoundVolumePercent);
            ApplySourceVolumes();
            EnsureOutput();
            return ReadWindowsMasterVolume(fallbackMasterVolumePercent);
        }
    }

    /// <summary>
    /// Sets the session's master volume and unmutes it when the new level is above zero. If no
    /// session is attached, the master volume is quietly skipped, but the source volumes still
    /// apply.
    /// </summary>
    public void ApplyVolumeSettings(
        int masterVolumePercent,
        int backgroundMusicVolumePercent,
        int notificationSoundVolumePercent)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _backgroundVolumePercent = ClampVolume(backgroundMusicVolumePercent);
            _notificationVolumePercent = ClampVolume(notificationSoundVolumePercent);
            ApplySourceVolumes();
            EnsureOutput();
            SetWindowsMasterVolume(masterVolumePercent);
        }
    }

    /// <summary>
    /// Has no disposed check. After Dispose the fields are all null, so this does nothing.
    /// </summary>
    public void StopBackgroundMusic()
    {
        lock (_sync)
        {
            DisposeBackgroundInput();
        }
    }

    /// <summary>
    /// Calls within 800 ms of the last accepted call are dropped. For example, a call at t=0 plays,
    /// one at 500 ms is ignored and one at 900 ms plays. The time is recorded before the sound is
    /// created, so a failed attempt still counts. Any notification still playing is removed first,
    /// so two never overlap.
    /// </summary>
    public void PlayNotification()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            var now = DateTimeOffset.UtcNow;
            if (now - _lastNotificationAt < TimeSpan.FromMilliseconds(800))
            {
                return;
            }

            _lastNotificationAt = now;
            EnsureOutput();
            DisposeNotificationInput();
            _notificationReader = CreateMp3Reader(NotificationFileName);
            _notificationInput = new VolumeSampleProvider(NormalizeForMixer(_notificationReader))
            {
                Volume = ToVolume(_notificationVolumePercent)
            };
            _mixer!.AddMixerInput(_notificationInput);
        }
    }

    /// <summary>
    /// Calling it more than once is harmless. Inputs are removed before the session and the output
    /// device are released. After this, every public method except StopBackgroundMusic throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisposeNotificationInput();
            DisposeBackgroundInput();
            DisposeWindowsSession();
            _output?.Stop();
            _output?.Dispose();
            _output = null;
            _mixer = null;
        }
    }

    /// <summary>
    /// A non-null _output marks the audio chain as built. ReadFully makes the mixer supply silence
    /// when it has no inputs, so playback keeps running between sounds. DesiredLatency is 120 ms,
    /// spread over 3 buffers.
    /// </summary>
    private void EnsureOutput()
    {
        if (_output is not null)
        {
            return;
        }

        _mixer = new MixingSampleProvider(
            WaveFormat.CreateIeeeFloatWaveFormat(MixerSampleRate, MixerChannels))
        {
            ReadFully = true
        };
        _output = new WaveOutEvent
        {
            DesiredLatency = 120,
            NumberOfBuffers = 3
        };
        try
        {
            _output.Init(_mixer.ToWaveProvider());
        }
        catch
        {
            // Without a usable device the output is released and cleared, so a later call tries
            // again instead of skipping setup.
            _output.Dispose();
            _output = null;
            throw;
        }
        _output.Play();
        // The session lookup runs only after output has started playing.
        TryAttachWindowsSession();
    }

    private void ApplySourceVolumes()
    {
        if (_backgroundInput is not null)
        {
            _backgroundInput.Volume = ToVolume(_backgroundVolumePercent);
        }

        if (_notificationInput is not null)
        {
            _notificationInput.Volume = ToVolume(_notificationVolumePercent);
        }
    }

    /// <summary>
    /// Returns at once if a session volume is already held. Otherwise it walks the sessions on the
    /// default multimedia render endpoint, disposes those of other processes, and keeps the first
    /// one whose process ID matches this process. If none matches, _sessionVolume stays null and
    /// the next volume call searches again. Any exception releases all session objects so the next
    /// attempt starts fresh.
    /// </summary>
    private void TryAttachWindowsSession()
    {
        if (_sessionVolume is not null)
        {
            return;
        }

        try
        {
            _deviceEnumerator ??= new MMDeviceEnumerator();
            _outputDevice ??= _deviceEnumerator.GetDefaultAudioEndpoint(
                DataFlow.Render,
                Role.Multimedia);
            _sessionManager ??= _outputDevice.AudioSessionManager;
            _sessionManager.RefreshSessions();
            var sessions = _sessionManager.Sessions;
            for (var index = 0; index < sessions.Count; index++)
            {
                var session = sessions[index];
                if ((int)session.GetProcessID != Environment.ProcessId)
                {
                    session.Dispose();
                    continue;
                }

                _sessionControl = session;
                _sessionVolume = session.SimpleAudioVolume;
                _sessionEvents = new SessionEventsHandler(this);
                session.RegisterEventClient(_sessionEvents);
                try
                {
                    // Setting the display name is optional, so a failure here is ignored.
                    session.DisplayName = "WelveNia";
                }
                catch
                {
                }

                break;
            }
        }
        catch
        {
            DisposeWindowsSession();
        }
    }

    /// <summary>
    /// For example, a session volume of 0.347 is returned as 35.
    /// </summary>
    private int ReadWindowsMasterVolume(int fallbackVolumePercent)
    {
        TryAttachWindowsSession();
        return _sessionVolume is not null
            ? ToVolumePercent(_sessionVolume.Volume)
            : ClampVolume(fallbackVolumePercent);
    }

    private void SetWindowsMasterVolume(int volumePercent)
    {
        TryAttachWindowsSession();
        if (_sessionVolume is null)
        {
            return;
        }

        var normalized = ClampVolume(volumePercent);
        _sessionVolume.Volume = ToVolume(normalized);
        if (normalized > 0 && _sessionVolume.Mute)
        {
            _sessionVolume.Mute = false;
        }
    }

    /// <summary>
    /// Runs from the session callback without taking _sync, and raises MasterVolumeChanged with the
    /// volume as a percentage.
    /// </summary>
    private void OnWindowsSessionVolumeChanged(float volume, bool muted)
    {
        MasterVolumeChanged?.Invoke(this, new MasterVolumeChangedEventArgs(
            ToVolumePercent(volume),
            muted));
    }

    /// <summary>
    /// Cleanup is queued to the thread pool instead of running inside the callback. That way the
    /// event client is not unregistered from within its own notification, and the callback never
    /// waits on _sync. Afterwards the next volume call attaches again.
    /// </summary>
    private void OnWindowsSessionDisconnected()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_sync)
            {
                if (!_disposed)
                {
                    DisposeWindowsSession();
                }
            }
        });
    }

    /// <summary>
    /// Failures to unregister are ignored. The objects are released from the session parts down to
    /// the device and the enumerator, and each field is set to null so TryAttachWindowsSession
    /// rebuilds the chain from the start.
    /// </summary>
    private void DisposeWindowsSession()
    {
        if (_sessionControl is not null && _sessionEvents is not null)
        {
            try
            {
                _sessionControl.UnRegisterEventClient(_sessionEvents);
            }
            catch
            {
            }
        }

        _sessionEvents = null;
        _sessionVolume?.Dispose();
        _sessionVolume = null;
        _sessionControl?.Dispose();
        _sessionControl = null;
        _sessionManager?.Dispose();
        _sessionManager = null;
        _outputDevice?.Dispose();
        _outputDevice = null;
        _deviceEnumerator?.Dispose();
        _deviceEnumerator = null;
    }

    /// <summary>
    /// The mixer only accepts inputs in its own format. So mono is widened to stereo and any other
    /// sample rate is resampled to 44100. For example, a 48 kHz mono MP3 becomes stereo and is then
    /// resampled. More than two channels throws.
    /// </summary>
    private static ISampleProvider NormalizeForMixer(WaveStream source)
    {
        ISampleProvider sampleProvider = source.ToSampleProvider();
        sampleProvider = sampleProvider.WaveFormat.Channels switch
        {
            1 => new MonoToStereoSampleProvider(sampleProvider),
            2 => sampleProvider,
            _ => throw new InvalidOperationException("Launcher audio must contain one or two channels.")
        };
        if (sampleProvider.WaveFormat.SampleRate != MixerSampleRate)
        {
            sampleProvider = new WdlResamplingSampleProvider(sampleProvider, MixerSampleRate);
        }

        return sampleProvider;
    }

    /// <summary>
    /// Backslashes in resource names are treated as slashes, and the first name ending in "/audio/"
    /// plus the file name (ignoring case) wins. On success the reader holds the stream; if creating
    /// the reader throws, the stream is disposed here.
    /// </summary>
    private static Mp3FileReader CreateMp3Reader(string fileName)
    {
        var normalizedSuffix = "/audio/" + fileName;
        var resourceName = LauncherAssembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.Replace('\\', '/')
                    .EndsWith(normalizedSuffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Embedded audio resource was not found: " + fileName);

        var stream = LauncherAssembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Unable to open audio resource: " + fileName);
        try
        {
            return new Mp3FileReader(stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The input is removed from the mixer before its source is disposed. Disposing the loop also
    /// disposes the reader it wraps, so _backgroundReader is only set to null.
    /// </summary>
    private void DisposeBackgroundInput()
    {
        if (_backgroundInput is not null)
        {
            _mixer?.RemoveMixerInput(_backgroundInput);
            _backgroundInput = null;
        }

        _backgroundLoop?.Dispose();
        _backgroundLoop = null;
        _backgroundReader = null;
    }

    /// <summary>
    /// No wrapper owns the notification reader, so it is disposed directly.
    /// </summary>
    private void DisposeNotificationInput()
    {
        if (_notificationInput is not null)
        {
            _mixer?.RemoveMixerInput(_notificationInput);
            _notificationInput = null;
        }

        _notificationReader?.Dispose();
        _notificationReader = null;
    }

    /// <summary>
    /// For example, 50 becomes 0.5f. Values outside 0 to 100 are clamped first.
    /// </summary>
    private static float ToVolume(int volumePercent)
    {
        return Math.Clamp(volumePercent, 0, 100) / 100f;
    }

    private static int ToVolumePercent(float volume)
    {
        return ClampVolume((int)Math.Round(volume * 100f));
    }

    private static int ClampVolume(int volumePercent)
    {
        return Math.Clamp(volumePercent, 0, 100);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Reports its Length as long.MaxValue, and when the source runs out it rewinds to 0, so every
    /// read is filled in full. The background track therefore never ends, and the mixer keeps it as
    /// an input.
    /// </summary>
    private sealed class LoopStream(WaveStream source) : WaveStream
    {
        public override WaveFormat WaveFormat => source.WaveFormat;
        public override long Length => long.MaxValue;

        public override long Position
        {
            get => source.Position;
            set => source.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var totalRead = 0;
            while (totalRead < count)
            {
                var read = source.Read(buffer, offset + totalRead, count - totalRead);
                if (read == 0)
                {
                    source.Position = 0;
                }
                else
                {
                    totalRead += read;
                }
            }

            return totalRead;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                source.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Forwards only volume changes and disconnects to the owner. All other session notifications
    /// are ignored.
    /// </summary>
    private sealed class SessionEventsHandler(NativeAudioService owner) : IAudioSessionEventsHandler
    {
        public void OnVolumeChanged(float volume, bool isMuted)
        {
            owner.OnWindowsSessionVolumeChanged(volume, isMuted);
        }

        public void OnDisplayNameChanged(string displayName)
        {
        }

        public void OnIconPathChanged(string iconPath)
        {
        }

        public void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex)
        {
        }

        public void OnGroupingParamChanged(ref Guid groupingId)
        {
        }

        public void OnStateChanged(AudioSessionState state)
        {
        }

        public void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
        {
            owner.OnWindowsSessionDisconnected();
        }
    }
}
