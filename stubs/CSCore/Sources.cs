// Stand-in for CSCore's wave and sample sources (CSCore is not served by any registry here): only
// the members that RenviDor calls, handing the conversions on to NAudio's providers.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CSCore
{
    /// <summary>
    /// A source of audio bytes.
    /// </summary>
    public interface IWaveSource : IWaveProvider
    {
    }

    /// <summary>
    /// A source of 32-bit float samples.
    /// </summary>
    public interface ISampleSource : ISampleProvider
    {
    }

    /// <summary>
    /// Samples given as 32-bit float bytes.
    /// </summary>
    internal class WaveSource : SampleToWaveProvider, IWaveSource
    {
        public WaveSource(ISampleProvider samples)
            : base(samples)
        {
        }
    }

    internal class SampleSource : ISampleSource
    {
        private readonly ISampleProvider _provider;

        public SampleSource(ISampleProvider provider)
        {
            _provider = provider;
        }

        public WaveFormat WaveFormat
        {
            get { return _provider.WaveFormat; }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            return _provider.Read(buffer, offset, count);
        }
    }

    public static class SourceExtensions
    {
        public static IWaveSource ChangeSampleRate(this IWaveSource source, int sampleRate)
        {
            return new WaveSource(new WdlResamplingSampleProvider(source.ToSampleProvider(), sampleRate));
        }

        /// <summary>
        /// Mono is doubled onto both channels; of more channels, the first two are kept.
        /// </summary>
        public static IWaveSource ToStereo(this IWaveSource source)
        {
            ISampleProvider samples = source.ToSampleProvider();
            ISampleProvider stereo = samples.WaveFormat.Channels == 1
                ? new MonoToStereoSampleProvider(samples)
                : new MultiplexingSampleProvider(new[] { samples }, 2);
            return new WaveSource(stereo);
        }

        public static ISampleSource ToSampleSource(this IWaveSource source)
        {
            return new SampleSource(source.ToSampleProvider());
        }

        public static IWaveSource ToWaveSource(this ISampleSource source)
        {
            return new WaveSource(source);
        }
    }
}
