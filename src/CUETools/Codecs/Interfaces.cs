/*
 * Defines the settings and stream contracts that decoders and encoders implement, so callers can
 * handle any codec through the same interface. Settings objects describe a format and can be
 * cloned. Sources expose length, position and block reads. Destinations accept buffers and can be
 * closed or deleted.
 */
using System;

namespace CUETools.Codecs
{
    public interface IAudioDecoderSettings
    {
        string Name { get; }

        string Extension { get; }

        Type DecoderType { get; }

        int Priority { get; }

        IAudioDecoderSettings Clone();
    }

    public interface IAudioEncoderSettings
    {
        string Name { get; }

        string Extension { get; }

        Type EncoderType { get; }

        bool Lossless { get; }

        int Priority { get; }

        string SupportedModes { get; }

        string DefaultMode { get; }

        string EncoderMode { get; set; }

        AudioPCMConfig PCM { get; set; }

        int BlockSize { get; set; }

        int Padding { get; set; }

        IAudioEncoderSettings Clone();
    }

    public interface IAudioSource
    {
        IAudioDecoderSettings Settings { get; }

        AudioPCMConfig PCM { get; }

        string Path { get; }

        TimeSpan Duration { get; }

        long Length { get; }

        long Position { get; set; }

        long Remaining { get; }

        int Read(AudioBuffer buffer, int maxLength);

        void Close();
    }

    public interface IAudioDest
    {
        IAudioEncoderSettings Settings { get; }

        string Path { get; }

        long FinalSampleCount { get; set; }

        void Write(AudioBuffer buffer);

        void Close();

        void Delete();
    }

    public static class IAudioEncoderSettingsExtensions
    {
        /// <summary>
        /// Sets the PCM format and selects the encoder's default mode.
        /// </summary>
        public static void Init(this IAudioEncoderSettings settings, AudioPCMConfig pcm)
        {
            settings.PCM = pcm;
            // The mode is set after the PCM format and replaces any mode chosen earlier, so call
            // Init before picking a non-default EncoderMode.
            settings.EncoderMode = settings.DefaultMode;
        }
    }
}
