/*
 * Holds the three numbers that describe PCM audio, bits per sample, channels and sample rate, set
 * once by the constructor.
 */
namespace CUETools.Codecs
{
    public class AudioPCMConfig
    {
        public AudioPCMConfig(int bitsPerSample, int channelCount, int sampleRate)
        {
            BitsPerSample = bitsPerSample;
            ChannelCount = channelCount;
            SampleRate = sampleRate;
        }

        public int BitsPerSample { get; }

        public int ChannelCount { get; }

        public int SampleRate { get; }
    }
}
