// Stand-in for CSCore.Streams (CSCore is not served by any registry here): only the members that
// RenviDor calls, buffering with NAudio's BufferedWaveProvider.
using System;
using NAudio.Wave;

namespace CSCore.Streams
{
    /// <summary>
    /// Buffers what a capture delivers; Read returns only what is buffered.
    /// </summary>
    public class SoundInSource : IWaveSource
    {
        private readonly BufferedWaveProvider _buffer;

        public SoundInSource(SoundIn.WasapiLoopbackCapture capture)
        {
            _buffer = new BufferedWaveProvider(capture.WaveFormat.AsStandardWaveFormat()) { ReadFully = false };
            // Subscribed here, so the capture's later handlers read what this one just buffered.
            capture.DataAvailable += (sender, e) => _buffer.AddSamples(e.Data, e.Offset, e.ByteCount);
        }

        public WaveFormat WaveFormat
        {
            get { return _buffer.WaveFormat; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _buffer.Read(buffer, offset, count);
        }
    }

    public class SingleBlockReadEventArgs : EventArgs
    {
        public SingleBlockReadEventArgs(float left, float right)
        {
            Left = left;
            Right = right;
        }

        public float Left { get; private set; }

        public float Right { get; private set; }
    }

    /// <summary>
    /// Passes stereo samples through and raises SingleBlockRead once for each frame read.
    /// </summary>
    public class SingleBlockNotificationStream : ISampleSource
    {
        private readonly ISampleSource _source;

        public event EventHandler<SingleBlockReadEventArgs> SingleBlockRead;

        public SingleBlockNotificationStream(ISampleSource source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat
        {
            get { return _source.WaveFormat; }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            for (int i = offset; i + 1 < offset + read; i += 2)
            {
                SingleBlockRead?.Invoke(this, new SingleBlockReadEventArgs(buffer[i], buffer[i + 1]));
            }
            return read;
        }
    }
}
