// Stand-in for CSCore.DSP (CSCore is not served by any registry here): only the members that
// RenviDor calls, handing the transform on to NAudio.Dsp.FastFourierTransform.
using System;
using NAudio.Dsp;

namespace CSCore.DSP
{
    /// <summary>
    /// Number of points of a transform.
    /// </summary>
    public enum FftSize
    {
        Fft4096 = 4096
    }

    /// <summary>
    /// Keeps the latest samples, mixed to mono, and turns them into a spectrum.
    /// </summary>
    public class FftProvider
    {
        private readonly int _channels;
        private readonly float[] _samples;
        private int _position;
        private bool _newSamples;

        public FftProvider(int channels, FftSize fftSize)
        {
            _channels = channels;
            _samples = new float[(int)fftSize];
        }

        public FftSize FftSize
        {
            get { return (FftSize)_samples.Length; }
        }

        public virtual void Add(float left, float right)
        {
            lock (_samples)
            {
                AddMono((left + right) / 2);
            }
        }

        /// <summary>
        /// Mixes each frame of interleaved samples, one for each channel, into one.
        /// </summary>
        public virtual void Add(float[] samples, int count)
        {
            lock (_samples)
            {
                for (int frame = 0; frame + _channels <= count; frame += _channels)
                {
                    float sum = 0;
                    for (int channel = 0; channel < _channels; channel++)
                    {
                        sum += samples[frame + channel];
                    }
                    AddMono(sum / _channels);
                }
            }
        }

        private void AddMono(float sample)
        {
            _samples[_position] = sample;
            _position = (_position + 1) % _samples.Length;
            _newSamples = true;
        }

        /// <summary>
        /// Writes the magnitudes of the latest samples' spectrum into the buffer and tells
        /// whether samples came since the last call.
        /// </summary>
        public bool GetFftData(float[] fftResultBuffer)
        {
            int size = _samples.Length;
            var data = new Complex[size];
            bool newSamples;
            lock (_samples)
            {
                for (int i = 0; i < size; i++)
                {
                    // _position holds the oldest sample.
                    data[i].X = _samples[(_position + i) % size] * (float)FastFourierTransform.HannWindow(i, size);
                }
                newSamples = _newSamples;
                _newSamples = false;
            }

            FastFourierTransform.FFT(true, (int)Math.Log2(size), data);
            for (int i = 0; i < Math.Min(size, fftResultBuffer.Length); i++)
            {
                fftResultBuffer[i] = (float)Math.Sqrt(data[i].X * data[i].X + data[i].Y * data[i].Y);
            }
            return newSamples;
        }
    }
}
