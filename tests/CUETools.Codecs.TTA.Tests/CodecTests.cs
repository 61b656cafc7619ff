/*
 * Exercise the TTA codec through the calls a host makes. The tests decode a data file and compare
 * it against the formula its samples came from, and check that a decoder left to the collector is
 * released. They also reject a file that is not TTA and run a 24-bit round trip through a
 * temporary file. Further tests check the encoder's limits on bit depth and sample counts, and the
 * names, clones and JSON form of the settings objects.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using CUETools.Codecs;
using CUETools.Codecs.TTA;
using Newtonsoft.Json;
using Xunit;

public class CodecTests
{
    static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // The samples that ffmpeg was given for data/stereo16.tta: 3000 stereo samples at 1000 Hz.
    static int Expected(int i, int channel) =>
        channel == 0 ? Math.Abs(i * 10 % 8000 - 4000) - 2000 : Math.Abs(i * 3 % 6000 - 3000) - 1500;

    /// <summary>
    /// Builds the decoder from the type DecoderSettings names, as the example program does.
    /// </summary>
    static IAudioSource Open(string path)
    {
        var settings = new DecoderSettings();
        return (IAudioSource)Activator.CreateInstance(settings.DecoderType, settings, path, null);
    }

    [Fact]
    public void DecodesWhatFfmpegEncoded()
    {
        IAudioSource decoder = Open(DataPath("stereo16.tta"));
        Assert.Equal((16, 2, 1000, 3000L), (decoder.PCM.BitsPerSample, decoder.PCM.ChannelCount, decoder.PCM.SampleRate, decoder.Length));
        // 3000 samples at 1000 Hz make 3 seconds.
        Assert.Equal(TimeSpan.FromSeconds(3), decoder.Duration);
        // A buffer smaller than a block (1044 samples at 1000 Hz) makes reads end inside blocks.
        var buffer = new AudioBuffer(decoder.PCM, 700);
        int read, total = 0;
        // Reads return 700, 700, 700, 700 and then 200.
        while ((read = decoder.Read(buffer, 700)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                Assert.Equal(Expected(total + i, 0), buffer.Samples[i, 0]);
                Assert.Equal(Expected(total + i, 1), buffer.Samples[i, 1]);
            }

            total += read;
            // Position follows the running total, and Position plus Remaining stays 3000.
            Assert.Equal((total, 3000L), (decoder.Position, decoder.Position + decoder.Remaining));
        }

        Assert.Equal(3000, total);
        Assert.Equal("Unable to seek.", Assert.Throws<Exception>(() => decoder.Position = 0).Message);
        decoder.Close();
        // A second Close must not throw.
        decoder.Close();
    }

    sealed class WatchedStream : FileStream
    {
        public static bool Closed;

        public WatchedStream(string path) : base(path, FileMode.Open, FileAccess.Read, FileShare.Read) { }

        protected override void Dispose(bool disposing)
        {
            // Only a disposing call sets the flag, so a finalizer run with disposing false leaves
            // it unset.
            Closed |= disposing;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Kept out of line so no reference to the decoder survives in the test's frame, which leaves
    /// the decoder to the collector.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void OpenAndDrop(string path) => new AudioDecoder(new DecoderSettings(), path, new WatchedStream(path));

    [Fact]
    public void ReleasesADroppedDecoder()
    {
        OpenAndDrop(DataPath("stereo16.tta"));
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.True(WatchedStream.Closed);
    }

    [Fact]
    public void RefusesAFileThatIsNotTta()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[4096]);
        // Reflection wraps the constructor's exception, which is why the check is on
        // InnerException.
        var error = Assert.ThrowsAny<Exception>(() => Open(path));
        Assert.Equal("Invalid TTA file.", error.InnerException.Message);
        File.Delete(path);
    }

    [Fact]
    public void EncodesWhatDecodesBack()
    {
        string path = Path.GetTempFileName();
        var pcm = new AudioPCMConfig(24, 1, 1000);
        var settings = new EncoderSettings { PCM = pcm };
        var encoder = (IAudioDest)Activator.CreateInstance(settings.EncoderType, settings, path, null);
        encoder.FinalSampleCount = 2500;
        var buffer = new AudioBuffer(pcm, 1000);
        // Writes chunks of 1000, 1000 and 500 samples.
        for (int start = 0; start < 2500; start += buffer.Length)
        {
            buffer.Length = Math.Min(1000, 2500 - start);
            for (int i = 0; i < buffer.Length; i++)
            {
                // Values run from -4000000 to 3497000, inside the 24-bit range of -8388608 to
                // 8388607.
                buffer.Samples[i, 0] = (start + i) * 3000 - 4000000;
            }

            encoder.Write(buffer);
        }

        encoder.Close();
        IAudioSource decoder = Open(path);
        Assert.Equal((24, 1, 1000, 2500L), (decoder.PCM.BitsPerSample, decoder.PCM.ChannelCount, decoder.PCM.SampleRate, decoder.Length));
        buffer = new AudioBuffer(decoder.PCM, 2500);
        Assert.Equal(2500, decoder.Read(buffer, 2500));
        for (int i = 0; i < 2500; i++)
        {
            Assert.Equal(i * 3000 - 4000000, buffer.Samples[i, 0]);
        }

        decoder.Close();
        File.Delete(path);
    }

    [Fact]
    public void RefusesBitsAndCountsOutOfRule()
    {
        var settings = new EncoderSettings { PCM = new AudioPCMConfig(8, 1, 1000) };
        Assert.Equal("Bits per sample must be 16..24.",
            Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(settings.EncoderType, settings, "x.tta", null)).InnerException.Message);
        string path = Path.GetTempFileName();
        settings.PCM = new AudioPCMConfig(16, 1, 1000);
        var encoder = new AudioEncoder(settings, path, null);
        // A negative count is refused.
        Assert.Throws<Exception>(() => encoder.FinalSampleCount = -1);
        encoder.FinalSampleCount = 20;
        var buffer = new AudioBuffer(settings.PCM, 10) { Length = 10 };
        encoder.Write(buffer);
        // Once samples are written, the count can no longer change.
        Assert.Throws<Exception>(() => encoder.FinalSampleCount = 10);
        // Close throws because 10 samples were written against 20 expected.
        Assert.Throws<Exception>(() => encoder.Close());
        // Delete removes the partly written file.
        encoder.Delete();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DescribesTheCodecToAHost()
    {
        var decoderSettings = new DecoderSettings();
        Assert.Equal(("ttalib", "tta", typeof(AudioDecoder), 2), (decoderSettings.Name, decoderSettings.Extension, decoderSettings.DecoderType, decoderSettings.Priority));
        var settings = new EncoderSettings { PCM = new AudioPCMConfig(16, 2, 44100) };
        Assert.Equal(("ttalib", "tta", 1, true, "", ""), (settings.Name, settings.Extension, settings.Priority, settings.Lossless, settings.SupportedModes, settings.EncoderMode));
        var encoder = (IAudioDest)Activator.CreateInstance(settings.EncoderType, settings, "x.tta", null);
        Assert.Same(settings, encoder.Settings);

        var clone = (EncoderSettings)settings.Clone();
        clone.PCM = new AudioPCMConfig(24, 1, 48000);
        clone.BlockSize = 4096;
        // The clone is separate: the original keeps 16 bits and a block size of 0.
        Assert.Equal((16, 0), (settings.PCM.BitsPerSample, settings.BlockSize));
        Assert.IsType<DecoderSettings>(decoderSettings.Clone());

        // Serializes to an empty object, and reading one back leaves PCM null and the mode empty.
        Assert.Equal("{}", JsonConvert.SerializeObject(settings));
        var read = JsonConvert.DeserializeObject<EncoderSettings>("{}");
        Assert.Equal((null, ""), (read.PCM, read.EncoderMode));
        Assert.Equal("{}", JsonConvert.SerializeObject(decoderSettings));
        Assert.IsType<DecoderSettings>(JsonConvert.DeserializeObject<DecoderSettings>("{}"));
    }
}
