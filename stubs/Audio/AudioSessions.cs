// Stand-in for Windows' Core Audio session API (the per-process mixer) as NAudio exposes it: the
// default render device lists one session per process that has started playing; its volume and
// mute are shared by every control on it, and each change reaches the registered event handlers.
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState { AudioSessionStateInactive = 0, AudioSessionStateActive = 1, AudioSessionStateExpired = 2 }

    public enum AudioSessionDisconnectReason
    {
        DisconnectReasonDeviceRemoval = 0,
        DisconnectReasonServerShutdown = 1,
        DisconnectReasonFormatChanged = 2,
        DisconnectReasonSessionLogoff = 3,
        DisconnectReasonSessionDisconnected = 4,
        DisconnectReasonExclusiveModeOverride = 5,
    }

    public interface IAudioSessionEventsHandler
    {
        void OnVolumeChanged(float volume, bool isMuted);
        void OnDisplayNameChanged(string displayName);
        void OnIconPathChanged(string iconPath);
        void OnChannelVolumeChanged(uint channelCount, IntPtr newVolumes, uint channelIndex);
        void OnGroupingParamChanged(ref Guid groupingId);
        void OnStateChanged(AudioSessionState state);
        void OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason);
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    /// <summary>This process's session, opened when it first plays.</summary>
    internal static class AudioSessions
    {
        internal sealed class State
        {
            public float Volume = 1f;
            public bool Mute;
            public string DisplayName = "";
            public readonly List<IAudioSessionEventsHandler> Handlers = new();

            public void Change(float volume, bool mute)
            {
                IAudioSessionEventsHandler[] handlers;
                lock (this)
                {
                    if (Volume == volume && Mute == mute) return;
                    (Volume, Mute) = (volume, mute);
                    handlers = Handlers.ToArray();
                }
                foreach (var handler in handlers) handler.OnVolumeChanged(volume, mute);
            }
        }

        public static State? Current { get; private set; }

        public static void Open() => Current ??= new State();
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// Asking for capture throws here, while NAudio returns the default capture device where
        /// one exists.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            dataFlow == DataFlow.Render ? new MMDevice() : throw new NotSupportedException("No capture device.");

        public void Dispose()
        {
        }
    }

    public sealed class MMDevice : IDisposable
    {
        public AudioSessionManager AudioSessionManager { get; } = new();

        public void Dispose()
        {
        }
    }

    public sealed class AudioSessionManager : IDisposable
    {
        public SessionCollection Sessions { get; private set; } = new([]);

        /// <summary>
        /// Only this process's session is listed, and only after it has played; NAudio lists every
        /// session on the device.
        /// </summary>
        public void RefreshSessions() =>
            Sessions = new(AudioSessions.Current is { } state ? [new AudioSessionControl(state)] : []);

        public void Dispose()
        {
        }
    }

    public sealed class SessionCollection(AudioSessionControl[] sessions)
    {
        public int Count => sessions.Length;
        public AudioSessionControl this[int index] => sessions[index];
    }

    public sealed class AudioSessionControl : IDisposable
    {
        private readonly AudioSessions.State _state;

        internal AudioSessionControl(AudioSessions.State state)
        {
            _state = state;
            SimpleAudioVolume = new SimpleAudioVolume(state);
        }

        public uint GetProcessID => (uint)Environment.ProcessId;
        public SimpleAudioVolume SimpleAudioVolume { get; }

        public string DisplayName
        {
            get => _state.DisplayName;
            // Setting the name here raises no OnDisplayNameChanged, unlike Windows, which notifies
            // the registered event clients.
            set => _state.DisplayName = value;
        }

        public void RegisterEventClient(IAudioSessionEventsHandler eventClient)
        {
            lock (_state) _state.Handlers.Add(eventClient);
        }

        public void UnRegisterEventClient(IAudioSessionEventsHandler eventClient)
        {
            lock (_state) _state.Handlers.Remove(eventClient);
        }

        public void Dispose()
        {
        }
    }

    public sealed class SimpleAudioVolume : IDisposable
    {
        private readonly AudioSessions.State _state;

        internal SimpleAudioVolume(AudioSessions.State state) => _state = state;

        public float Volume
        {
            get => _state.Volume;
            // Out-of-range values are clamped into 0 to 1 here, where Windows rejects them with
            // E_INVALIDARG and NAudio throws.
            set => _state.Change(Math.Clamp(value, 0f, 1f), _state.Mute);
        }

        public bool Mute
        {
            get => _state.Mute;
            set => _state.Change(_state.Volume, value);
        }

        public void Dispose()
        {
        }
    }
}
