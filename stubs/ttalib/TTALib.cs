// Part of the stand-in for the TTA library (see ttalib.c beside this file): the C# declarations of
// its reader and writer objects, which Module1's TTA functions build in memory from Module1.@new.
using System.Runtime.InteropServices;

namespace TTALib
{
    /// <summary>
    /// The reader; it begins with the stream's header, at the offsets of ttalib.c's struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct TTAReader
    {
        [FieldOffset(0)]
        public ushort AudioFormat;

        [FieldOffset(2)]
        public ushort NumChannels;

        [FieldOffset(4)]
        public ushort BitsPerSample;

        [FieldOffset(8)]
        public uint SampleRate;

        [FieldOffset(12)]
        public uint DataLength;
    }

    /// <summary>
    /// The writer; its fields are the stand-in's own.
    /// </summary>
    public struct TTAWriter
    {
    }
}
