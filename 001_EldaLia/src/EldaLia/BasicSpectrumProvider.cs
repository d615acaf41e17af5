using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using CSCore;
using CSCore.DSP;

namespace EldaLia
{
    /// <summary>
    /// Defines a spectrum provider.
    /// </summary>
    public interface ISpectrumProvider
    {
        bool GetFftData(float[] fftBuffer, object context);

        int GetFftBandIndex(float frequency);
    }

    /// <summary>
    /// Provides methods to read spectrum data from an audio source.
    /// </summary>
    public class BasicSpectrumProvider
        : FftProvider, ISpectrumProvider
    {
        private readonly int _sampleRate;
        private readonly List<object> _contexts = new List<object>();

        public BasicSpectrumProvider(int channels, int sampleRate, FftSize fftSize)
            : base(channels, fftSize)
        {
            // The rate is used only to map frequencies to bins and must be positive.
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException("sampleRate");

            _sampleRate = sampleRate;
        }

        /// <summary>
        /// Example at 44.1 kHz with 4096 points: 1000 / 22050 * 2048 = 92.9, truncated to bin 92.
        /// </summary>
        public int GetFftBandIndex(float frequency)
        {
            int fftSize = (int)FftSize;
            double f = _sampleRate / 2.0;
            /*
                 - the (index + 1) / fftSize * f formula is the right formula for calculating the current index's frequency
                 
                 - using this formula we can generate the following frequency table for 44.1khz:
                        Index | Frequency
                        0   |   10.76
                        1   |   21.53
                        2   |   32.29
                        3   |   43.06
                        ...     .....
                        1022|   10980.76
                        1023|   10991.53
                 */

            return (int)(frequency / f * (fftSize / 2));
        }

        /// <summary>
        /// Returns false without touching the buffer when this context has already read since
        /// samples were last added. Any Add with samples clears the record.
        /// </summary>
        public bool GetFftData(float[] fftResultBuffer, object context)
        {
            if (_contexts.Contains(context))
                return false;

            _contexts.Add(context);
            GetFftData(fftResultBuffer);

            return true;
        }

        public override void Add(float[] samples, int count)
        {
            base.Add(samples, count);
            // An empty Add leaves the contexts alone, since no new data arrived.
            if (count > 0)
                _contexts.Clear();
        }

        public override void Add(float left, float right)
        {
            base.Add(left, right);
            _contexts.Clear();
        }
    }

}
