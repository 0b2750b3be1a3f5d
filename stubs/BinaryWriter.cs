// Stand-in for the maker's rage.ToolLib.Writer library: only what SpeechBuilder calls.
using System;
using System.Buffers.Binary;
using System.IO;

namespace rage.ToolLib.Writer
{
    public interface IWriter
    {
        System.IO.BinaryWriter BinWriter { get; }
        void Write(uint value);
        void Write(int value);
        void Write(ushort value);
        /// <summary>
        /// Bytes written so far, including those written through BinWriter.
        /// </summary>
        uint Tell();
    }

    /// <summary>
    /// Writes each number in the byte order asked for; single bytes go through BinWriter.
    /// </summary>
    public class BinaryWriter : IWriter, IDisposable
    {
        private readonly bool m_isBigEndian;

        public BinaryWriter(Stream stream, bool isBigEndian)
        {
            BinWriter = new System.IO.BinaryWriter(stream);
            m_isBigEndian = isBigEndian;
        }

        // System.IO.BinaryWriter always writes little-endian, so big-endian values are reversed
        // first.
        public System.IO.BinaryWriter BinWriter { get; private set; }

        public void Write(uint value)
        {
            BinWriter.Write(m_isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public void Write(int value)
        {
            BinWriter.Write(m_isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public void Write(ushort value)
        {
            BinWriter.Write(m_isBigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public uint Tell()
        {
            return (uint)BinWriter.BaseStream.Position;
        }

        public void Dispose()
        {
            BinWriter.Dispose();
        }
    }
}
