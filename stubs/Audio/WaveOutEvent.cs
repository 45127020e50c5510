// Stand-in for NAudio's WaveOutEvent (winmm) where there is no sound device: a thread pulls from the
// provider at the real-time pace, one buffer every DesiredLatency / NumberOfBuffers ms, and keeps
// what it played observable. Playing opens this process's audio session (see AudioSessions.cs).
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private readonly object _sync = new();
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile bool _playing;

    /// <summary>The devices opened in this process, newest last.</summary>
    public static readonly List<WaveOutEvent> Opened = new();

    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;
    public PlaybackState PlaybackState => _playing ? PlaybackState.Playing : PlaybackState.Stopped;
    public long SamplesPulled { get; private set; }
    /// <summary>The largest absolute sample of the last buffer played.</summary>
    public float PeakLevel { get; private set; }

    public void Init(IWaveProvider waveProvider)
    {
        _provider = waveProvider;
        lock (Opened) Opened.Add(this);
    }

    public void Play()
    {
        var provider = _provider ?? throw new InvalidOperationException("Must call Init first");
        lock (_sync)
        {
            if (_playing) return;
            _playing = true;
            CoreAudioApi.AudioSessions.Open();
            _thread = new Thread(() => Pump(provider)) { IsBackground = true, Name = "WaveOutEvent stand-in" };
            _thread.Start();
        }
    }

    private void Pump(IWaveProvider provider)
    {
        var format = provider.WaveFormat;
        var interval = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
        var bytes = format.ConvertLatencyToByteSize(interval);
        bytes -= bytes % format.BlockAlign;
        var buffer = new byte[bytes];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var played = TimeSpan.Zero;
        while (_playing)
        {
            var read = provider.Read(buffer, 0, buffer.Length);
            var samples = read / (format.BitsPerSample / 8);
            var peak = 0f;
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                for (var offset = 0; offset + 4 <= read; offset += 4)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, offset)));
            SamplesPulled += samples;
            PeakLevel = peak;
            played += TimeSpan.FromMilliseconds(interval);
            var wait = played - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_sync)
        {
            _playing = false;
            thread = _thread;
            _thread = null;
        }
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
    }

    public void Dispose()
    {
        Stop();
        lock (Opened) Opened.Remove(this);
    }
}
