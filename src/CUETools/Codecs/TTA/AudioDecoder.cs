/*
 * Decodes TTA audio through the native ttalib reader and exposes it as an IAudioSource, while
 * DecoderSettings names the format and points at AudioDecoder as its decoder type. The constructor
 * opens or adopts a FileStream, builds a native reader on its OS handle, and takes the format and
 * total length from that reader. Read pulls whole blocks from the reader into a managed
 * frame-by-channel buffer and hands them out across calls. Position and Remaining are both derived
 * from the same three counters. Close, Dispose and the finalizer release the native reader before
 * the stream, and seeking is not supported.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using CUETools.Codecs;
using Newtonsoft.Json;

namespace CUETools.Codecs.TTA
{
    /// <summary>
    /// With opt-in serialization and no member marked for it, none of the shown properties is
    /// written to JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DecoderSettings : IAudioDecoderSettings
    {
        public DecoderSettings()
        {
        }

        [Browsable(false)]
        public virtual string Name
        {
            get
            {
                return "ttalib";
            }
        }

        [Browsable(false)]
        public virtual string Extension
        {
            get
            {
                return "tta";
            }
        }

        [Browsable(false)]
        public virtual Type DecoderType
        {
            get
            {
                return typeof(AudioDecoder);
            }
        }

        [Browsable(false)]
        public virtual int Priority
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// The shallow copy keeps the runtime type, so a subclass that overrides these properties
        /// clones as itself.
        /// </summary>
        public virtual IAudioDecoderSettings Clone()
        {
            return (IAudioDecoderSettings)MemberwiseClone();
        }
    }

    public class AudioDecoder : IAudioSource, IDisposable
    {
        /// <summary>
        /// Total frames as reported by the native reader, fixed after construction.
        /// </summary>
        private long _sampleCount;

        /// <summary>
        /// Frames fetched from the native reader so far, including those still waiting in
        /// _sampleBuffer.
        /// </summary>
        private long _sampleOffset;

        private AudioPCMConfig pcm;

        /// <summary>
        /// Rows are frames and columns are channels. The buffer is reused across blocks and
        /// replaced only when a block has more frames than it holds.
        /// </summary>
        private int[,] _sampleBuffer;

        private byte[] _readBuffer;

        private string _path;

        private Stream _IO;

        /// <summary>
        /// _bufferOffset is the next unread frame in _sampleBuffer and _bufferLength the frames the
        /// current block filled. Their difference is SamplesInBuffer.
        /// </summary>
        private int _bufferOffset;

        private int _bufferLength;

        /// <summary>
        /// Null before construction succeeds and after Close, which lets Close run more than once.
        /// </summary>
        private unsafe TTALib.TTAReader* _ttaReader;

        private DecoderSettings m_settings;

        public unsafe AudioDecoder(DecoderSettings settings, string path, Stream IO)
        {
            m_settings = settings;
            _path = path;
            // When a stream is passed in, Close still closes it, so the decoder takes ownership
            // either way.
            _IO = IO ?? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _ttaReader = (TTALib.TTAReader*)Module1.@new(107uL);
            // The native reader reads through the OS file handle rather than the Stream, so IO
            // must be a FileStream or the cast throws.
            void* handle = ((FileStream)_IO).SafeFileHandle.DangerousGetHandle().ToPointer();
            if (Module1.TTAReaderConstruct(_ttaReader, handle) == null)
            {
                // Not constructed, so there is no destructor to run: only the memory is released.
                Module1.delete(_ttaReader, 107uL);
                _ttaReader = null;
                // Close runs with _ttaReader already null, so it only closes the stream, including
                // one supplied by the caller.
                Close();
                throw new Exception("Invalid TTA file.");
            }

            pcm = new AudioPCMConfig(_ttaReader->BitsPerSample, _ttaReader->NumChannels, (int)_ttaReader->SampleRate);
            _sampleCount = _ttaReader->DataLength;
        }

        private void ReleaseOnFinalize()
        {
            Close();
        }

        public virtual AudioPCMConfig PCM
        {
            get
            {
                return pcm;
            }
        }

        public virtual TimeSpan Duration
        {
            get
            {
                TimeSpan result;
                // A negative length yields a zero duration. Otherwise, 441000 frames at 44100 Hz
                // give 10 seconds.
                if (Length < 0)
                {
                    result = default(TimeSpan);
                }
                else
                {
                    result = TimeSpan.FromSeconds((double)Length / PCM.SampleRate);
                }

                return result;
            }
        }

        public virtual long Length
        {
            get
            {
                return _sampleCount;
            }
        }

        public virtual long Position
        {
            get
            {
                // Subtracts the frames fetched but not yet read. After three 1000-frame blocks
                // with 250 frames consumed from the last, this gives 3000 - 1000 + 250 = 2250.
                return _sampleOffset - _bufferLength + _bufferOffset;
            }
            set
            {
                // The counters are reset before the exception, so a failed seek still discards the
                // buffered block.
                _sampleOffset = value;
                _bufferOffset = 0;
                _bufferLength = 0;
                throw new Exception("Unable to seek.");
            }
        }

        public virtual string Path
        {
            get
            {
                return _path;
            }
        }

        public virtual long Remaining
        {
            get
            {
                // Equals Length minus Position. With 5000 frames and the state above, it gives
                // 1000 - 250 - 3000 + 5000 = 2750.
                return _bufferLength - _bufferOffset - _sampleOffset + _sampleCount;
            }
        }

        public virtual unsafe void Close()
        {
            if (_ttaReader != null)
            {
                // Flag 1 makes DisposeReader destruct the reader and also free its memory.
                Module1.DisposeReader(_ttaReader, 1);
                _ttaReader = null;
            }

            if (_IO != null)
            {
                _IO.Close();
                _IO = null;
            }
        }

        public virtual unsafe int Read(AudioBuffer buffer, int maxLength)
        {
            buffer.Prepare(this, maxLength);
            int channels = pcm.ChannelCount;
            int offset = 0;
            // Keeps fetching blocks until buffer.Length frames are copied, so one call can span
            // several native blocks or take part of one.
            while (offset < buffer.Length)
            {
                if (SamplesInBuffer == 0)
                {
                    int* block;
                    int count = Module1.TTAReaderGetBlock(_ttaReader, &block);
                    // A zero or negative count is treated as an error. Reading beyond the end of
                    // the data therefore throws instead of returning a short buffer.
                    if (count <= 0)
                    {
                        throw new Exception("An error occurred while decoding.");
                    }

                    if (_sampleBuffer == null || _sampleBuffer.GetLength(0) < count)
                    {
                        _sampleBuffer = new int[count, channels];
                    }

                    fixed (int* samples = &_sampleBuffer[0, 0])
                    {
                        // The native block is laid out like the managed array, with count*channels
                        // ints of 4 bytes each. The destination size is the whole buffer, which
                        // may exceed the bytes copied.
                        Buffer.MemoryCopy(block, samples, _sampleBuffer.Length * 4L, count * channels * 4L);
                    }

                    _bufferOffset = 0;
                    _bufferLength = count;
                    _sampleOffset += count;
                }

                // Takes the smaller of what is buffered and what is still wanted. With 300 frames
                // left in the block and 1000 needed, 300 are copied and the next pass fetches a
                // new block.
                int chunk = Math.Min(SamplesInBuffer, buffer.Length - offset);
                // Array.Copy indexes multidimensional arrays as flat row-major storage, so frame
                // offsets are multiplied by the channel count.
                Array.Copy(_sampleBuffer, _bufferOffset * channels, buffer.Samples, offset * channels, chunk * channels);
                _bufferOffset += chunk;
                offset += chunk;
            }

            // The result is always the full buffer length, because the loop either fills it or
            // throws.
            return buffer.Length;
        }

        public virtual IAudioDecoderSettings Settings
        {
            get
            {
                return m_settings;
            }
        }

        private int SamplesInBuffer
        {
            get
            {
                return _bufferLength - _bufferOffset;
            }
        }

        ~AudioDecoder()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// Both paths end in Close, so explicit disposal and finalization release the same native
        /// reader and stream.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            else
            {
                ReleaseOnFinalize();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // After an explicit Dispose the finalizer is skipped, because Close has already
            // released everything.
            GC.SuppressFinalize(this);
        }
    }
}
