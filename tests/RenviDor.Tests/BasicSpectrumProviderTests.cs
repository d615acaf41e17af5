/*
 * Checks BasicSpectrumProvider on sines built by FedWithSine, each exactly 4096 samples at 44100
 * Hz. The spectrum peak must fall within one bin of GetFftBandIndex, GetFftData must report fresh
 * data to a context only once per batch of added samples, and a zero sample rate must throw.
 */
using System;
using CSCore.DSP;
using EldaLia;
using Xunit;

namespace RenviDor.Tests
{
    public class BasicSpectrumProviderTests
    {
        private const int SampleRate = 44100;

        private static BasicSpectrumProvider FedWithSine(float frequency)
        {
            var provider = new BasicSpectrumProvider(1, SampleRate, FftSize.Fft4096);
            for (int i = 0; i < 4096; i++)
            {
                float sample = (float)Math.Sin(2 * Math.PI * frequency * i / SampleRate);
                provider.Add(sample, sample);
            }
            return provider;
        }

        [Theory]
        [InlineData(1000f)]
        [InlineData(5000f)]
        public void SinePeaksAtItsBandIndex(float frequency)
        {
            var provider = FedWithSine(frequency);
            var buffer = new float[4096];

            Assert.True(provider.GetFftData(buffer, this));

            int peak = 0;
            // Only the lower 2048 bins are searched, because for real input the upper half mirrors
            // the lower one.
            for (int i = 1; i < 2048; i++)
            {
                if (buffer[i] > buffer[peak])
                {
                    peak = i;
                }
            }
            // Bins are 44100/4096, about 10.8 Hz, wide, so 1000 Hz lands near 92.9 bins, between
            // two bins, and the peak may fall on either neighbour.
            Assert.InRange(peak, provider.GetFftBandIndex(frequency) - 1, provider.GetFftBandIndex(frequency) + 1);
        }

        [Fact]
        public void ContextReadsAgainOnlyAfterNewSamples()
        {
            var provider = FedWithSine(1000f);
            var buffer = new float[4096];
            var context = new object();

            Assert.True(provider.GetFftData(buffer, context));
            Assert.False(provider.GetFftData(buffer, context));

            provider.Add(new float[0], 0);
            Assert.False(provider.GetFftData(buffer, context));

            provider.Add(new[] { 0.5f, 0.25f }, 2);
            Assert.True(provider.GetFftData(buffer, context));
        }

        [Fact]
        public void SampleRateOfZeroIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new BasicSpectrumProvider(1, 0, FftSize.Fft4096));
        }
    }
}
