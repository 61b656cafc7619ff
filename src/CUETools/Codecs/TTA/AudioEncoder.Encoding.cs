/*
 * Hands PCM buffers to a native TTA writer. The first Write opens the output file and builds the
 * writer with the settings' format and the expected sample count. Each Write copies the buffer's
 * rows into a flat interleaved array and passes them on. Close finishes the writer, closes the
 * file and checks the count written.
 */
using System;
using System.IO;
using CUETools.Codecs;

namespace CUETools.Codecs.TTA
{
    public unsafe partial class AudioEncoder
    {
        public virtual void Write(AudioBuffer buffer)
        {
            AudioPCMConfig pcm = _settings.PCM;
            // Because the writer is built here with the expected count, that count must be set
            // before the first Write.
            if (!_initialized)
            {
                _IO = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
                _ttaWriter = (TTALib.TTAWriter*)Module1.@new(118uL);
                void* handle = _IO.SafeFileHandle.DangerousGetHandle().ToPointer();
                if (Module1.TTAWriterConstruct(_ttaWriter, handle, 0, 1, (ushort)pcm.ChannelCount, (ushort)pcm.BitsPerSample, (uint)pcm.SampleRate, (uint)_finalSampleCount) == null)
                {
                    Module1.delete(_ttaWriter, 118uL);
                    _ttaWriter = null;
                    throw new Exception("Unable to initialize the TTA encoder.");
                }

                _initialized = true;
            }

            int count = buffer.Length * pcm.ChannelCount;
            if (_sampleBuffer == null || _sampleBuffer.Length < count)
            {
                _sampleBuffer = new int[count];
            }

            // Samples is row-major, so its first count ints are the first Length rows interleaved:
            // 700 stereo rows copy 1400 ints, or 5600 bytes.
            Buffer.BlockCopy(buffer.Samples, 0, _sampleBuffer, 0, count * 4);
            fixed (int* samples = _sampleBuffer)
            {
                if (!Module1.TTAWriterProcess(_ttaWriter, samples, buffer.Length))
                {
                    throw new Exception("An error occurred while encoding.");
                }
            }

            _samplesWritten += buffer.Length;
        }

        public virtual void Close()
        {
            if (_ttaWriter != null)
            {
                // Finishes the file, then frees the writer.
                Module1.DisposeWriter(_ttaWriter, 1);
                _ttaWriter = null;
            }

            if (_IO != null)
            {
                _IO.Close();
                _IO = null;
            }

            // A zero count skips the check, and the check runs only after the file is closed.
            if (_finalSampleCount != 0 && _samplesWritten != _finalSampleCount)
            {
                throw new Exception("Samples written differs from the expected sample count.");
            }
        }
    }
}
