using System;

namespace CUETools.Codecs
{
    public class AudioBuffer
    {
        public AudioBuffer(AudioPCMConfig pcm, int size)
        {
            Samples = new int[size, pcm.ChannelCount];
        }

        /// <summary>
        /// Samples as [sample, channel]; only the first Length rows are in use.
        /// </summary>
        public int[,] Samples { get; }

        public int Length { get; set; }

        /// <summary>
        /// Sets Length to what a source's read fills: no more than the buffer holds, maxLength and
        /// what the source has left.
        /// </summary>
        public void Prepare(IAudioSource source, int maxLength)
        {
            Length = (int)Math.Min(Math.Min(Samples.GetLength(0), maxLength), source.Remaining);
        }
    }
}
