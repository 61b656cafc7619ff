// Does a host's part, and no more: picks the codec by its settings classes, creates it through
// DecoderType/EncoderType with (settings, path, stream) and moves samples through AudioBuffer.
using System;
using System.IO;
using CUETools.Codecs;
using CUETools.Codecs.TTA;

// Runs one of two command-line paths. Decode opens a TTA file through the type DecoderSettings
// names and writes its samples as raw interleaved PCM. Encode reads raw interleaved PCM, takes
// bits, channels and rate from the arguments, and passes it in chunks of up to 4096 samples to the
// type EncoderSettings names. Any other argument shape prints usage and returns 1.
if (args.Length == 3 && args[0] == "decode")
{
    var settings = new DecoderSettings();
    var decoder = (IAudioSource)Activator.CreateInstance(settings.DecoderType, settings, args[1], null);
    AudioPCMConfig pcm = decoder.PCM;
    Console.WriteLine($"{pcm.BitsPerSample} bits, {pcm.ChannelCount} channels, {pcm.SampleRate} Hz, {decoder.Length} samples, {decoder.Duration}");
    // Counts whole bytes per sample, so 24-bit audio takes 3 bytes per channel.
    int bytes = pcm.BitsPerSample / 8;
    var buffer = new AudioBuffer(pcm, 4096);
    using (var output = File.Create(args[2]))
    {
        while (decoder.Read(buffer, 4096) > 0)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                for (int c = 0; c < pcm.ChannelCount; c++)
                {
                    // Writes only the first bytes of each 4-byte int's byte array.
                    output.Write(BitConverter.GetBytes(buffer.Samples[i, c]), 0, bytes);
                }
            }
        }
    }

    decoder.Close();
}
else if (args.Length == 6 && args[0] == "encode")
{
    var pcm = new AudioPCMConfig(int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
    var settings = new EncoderSettings { PCM = pcm };
    byte[] input = File.ReadAllBytes(args[1]);
    int bytes = pcm.BitsPerSample / 8, frame = bytes * pcm.ChannelCount;
    var encoder = (IAudioDest)Activator.CreateInstance(settings.EncoderType, settings, args[2], null);
    // Drops a trailing partial frame: 16-bit stereo has 4-byte frames, so a 4099-byte file gives
    // 1024 samples.
    encoder.FinalSampleCount = input.Length / frame;
    var buffer = new AudioBuffer(pcm, 4096);
    for (int start = 0; start < encoder.FinalSampleCount; start += buffer.Length)
    {
        // The last chunk is shorter: 10000 samples go in as 4096, 4096 and 1808.
        buffer.Length = (int)Math.Min(4096, encoder.FinalSampleCount - start);
        for (int i = 0; i < buffer.Length; i++)
        {
            for (int c = 0; c < pcm.ChannelCount; c++)
            {
                // Little-endian, sign-extended from the sample's top byte.
                int at = (start + i) * frame + c * bytes, value = (sbyte)input[at + bytes - 1];
                // For 16 bits, bytes 0x34 and 0xFF first give -1 from the top byte, then -1 << 8 |
                // 0x34 = -204.
                for (int b = bytes - 2; b >= 0; b--)
                {
                    value = value << 8 | input[at + b];
                }

                buffer.Samples[i, c] = value;
            }
        }

        encoder.Write(buffer);
    }

    encoder.Close();
}
else
{
    Console.Error.WriteLine("usage: TtaExample decode IN.tta OUT.raw | encode IN.raw OUT.tta BITS CHANNELS RATE");
    return 1;
}

return 0;
