// Stand-in for NAudio's Mp3FileReader, whose frames Windows' ACM decodes: here each frame is handed
// on to NLayer's managed decoder, which gives IEEE float samples.
using NLayer;

namespace NAudio.Wave;

public sealed class Mp3FileReader : Mp3FileReaderBase
{
    public Mp3FileReader(Stream inputStream) : base(inputStream, format => new NLayerDecompressor(format))
    {
    }

    private sealed class NLayerDecompressor(WaveFormat mp3Format) : IMp3FrameDecompressor
    {
        private readonly MpegFrameDecoder _decoder = new();

        /// <summary>
        /// Frames decode to 32-bit IEEE float here, where NAudio's default ACM decompressor gives
        /// 16-bit PCM.
        /// </summary>
        public WaveFormat OutputFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, mp3Format.Channels);

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset) =>
            _decoder.DecodeFrame(new FrameBits(frame), dest, destOffset);

        public void Reset() => _decoder.Reset();

        public void Dispose()
        {
        }
    }

    /// <summary>An MPEG frame as NLayer reads it: the header's fields and the bits after it.</summary>
    private sealed class FrameBits(Mp3Frame frame) : IMpegFrame
    {
        private readonly byte[] _data = frame.RawData;
        private int _bit = Start(frame);

        private static int Start(Mp3Frame frame) => (frame.CrcPresent ? 6 : 4) * 8;

        public int SampleRate => frame.SampleRate;
        public int SampleRateIndex => (_data[2] >> 2) & 3;
        public int FrameLength => frame.FrameLength;
        public int BitRate => frame.BitRate;
        public NLayer.MpegVersion Version => frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            _ => NLayer.MpegVersion.Version25,
        };
        public NLayer.MpegLayer Layer => frame.MpegLayer switch
        {
            NAudio.Wave.MpegLayer.Layer1 => NLayer.MpegLayer.LayerI,
            NAudio.Wave.MpegLayer.Layer2 => NLayer.MpegLayer.LayerII,
            _ => NLayer.MpegLayer.LayerIII,
        };
        public MpegChannelMode ChannelMode => (_data[3] >> 6) switch
        {
            0 => MpegChannelMode.Stereo,
            1 => MpegChannelMode.JointStereo,
            2 => MpegChannelMode.DualChannel,
            _ => MpegChannelMode.Mono,
        };
        public int ChannelModeExtension => (_data[3] >> 4) & 3;
        public int SampleCount => frame.SampleCount;
        public int BitRateIndex => _data[2] >> 4;
        public bool IsCopyrighted => (_data[3] & 8) != 0;
        public bool HasCrc => frame.CrcPresent;
        public bool IsCorrupted => false;

        public void Reset() => _bit = Start(frame);

        public int ReadBits(int bitCount)
        {
            var value = 0;
            for (var index = 0; index < bitCount; index++, _bit++)
            {
                var bit = _bit / 8 < _data.Length ? (_data[_bit / 8] >> (7 - _bit % 8)) & 1 : 0;
                value = (value << 1) | bit;
            }
            return value;
        }
    }
}
