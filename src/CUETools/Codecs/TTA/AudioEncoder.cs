/*
 * Holds the settings for a lossless encoder with fixed identity values (name, extension, priority)
 * and mutable PCM format, block size, padding and mode, and sets up an encoder that writes to a
 * path. The encoder constructor rejects any sample width outside 16 to 24 bits and starts with no
 * sample buffer and zeroed counts. The final sample count can be set only while `_initialized` is
 * false. Delete discards the output file.
 */
using System;
using System.ComponentModel;
using System.IO;
using CUETools.Codecs;
using Newtonsoft.Json;

namespace CUETools.Codecs.TTA
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EncoderSettings : IAudioEncoderSettings
    {
        public EncoderSettings()
        {
            this.Init(null);
        }

        [Browsable(false)]
        public virtual string Name { get { return "ttalib"; } }
        [Browsable(false)]
        public virtual string Extension { get { return "tta"; } }
        [Browsable(false)]
        public virtual Type EncoderType { get { return typeof(AudioEncoder); } }
        [Browsable(false)]
        public virtual bool Lossless { get { return true; } }
        [Browsable(false)]
        public virtual int Priority { get { return 1; } }
        [Browsable(false)]
        public virtual string SupportedModes { get { return ""; } }
        [Browsable(false)]
        public virtual string DefaultMode { get { return ""; } }
        [Browsable(false)]
        public virtual string EncoderMode { get { return encoderMode; } set { encoderMode = value; } }
        [Browsable(false)]
        public virtual AudioPCMConfig PCM { get { return pcm; } set { pcm = value; } }
        [Browsable(false)]
        public virtual int BlockSize { get { return blockSize; } set { blockSize = value; } }
        [Browsable(false)]
        public virtual int Padding { get { return padding; } set { padding = value; } }

        /// <summary>
        /// The copy is shallow: each field's value is copied, so any reference-typed field is
        /// shared between the original and the clone.
        /// </summary>
        public virtual IAudioEncoderSettings Clone()
        {
            return (IAudioEncoderSettings)MemberwiseClone();
        }

        string encoderMode;
        AudioPCMConfig pcm;
        int blockSize;
        int padding;
    }

    public unsafe partial class AudioEncoder : IAudioDest
    {
        public AudioEncoder(EncoderSettings settings, string path, Stream IO)
        {
            _settings = settings;
            // Both ends are inclusive, so 16-bit and 24-bit input pass, while 8-bit or 32-bit
            // input throws before any field is stored.
            if (settings.PCM.BitsPerSample < 16 || _settings.PCM.BitsPerSample > 24)
                throw new Exception("Bits per sample must be 16..24.");
            _initialized = false;
            _sampleBuffer = null;
            _path = path;
            _finalSampleCount = 0;
            _samplesWritten = 0;
        }

        public virtual void Delete()
        {
            try
            {
                // Any exception from Close is swallowed so that the file is still deleted below.
                Close();
            }
            catch (Exception)
            {
            }
            File.Delete(_path);
        }

        public virtual long FinalSampleCount
        {
            get
            {
                return _finalSampleCount;
            }
            set
            {
                // Zero is accepted; only negative counts are refused.
                if (value < 0)
                    throw new Exception("Invalid final sample count.");
                // Once `_initialized` is true, any attempt to set the count throws, even with an
                // unchanged value.
                if (_initialized)
                    throw new Exception("Final sample count cannot be changed after encoding begins.");
                _finalSampleCount = value;
            }
        }

        public virtual string Path
        {
            get
            {
                return _path;
            }
        }

        public virtual IAudioEncoderSettings Settings
        {
            get
            {
                return _settings;
            }
        }

        /// <summary>
        /// Unmanaged pointer to the writer structure, which needs the unsafe context this class
        /// declares.
        /// </summary>
        unsafe TTALib.TTAWriter* _ttaWriter;
        FileStream _IO;
        int[] _sampleBuffer;
        bool _initialized;
        string _path;
        long _finalSampleCount;
        long _samplesWritten;
        EncoderSettings _settings;
    }
}
