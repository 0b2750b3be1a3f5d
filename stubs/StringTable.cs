// Stand-in for the maker's rage.Compiler library: only what SpeechBuilder calls.
using System.Collections.Generic;
using System.Text;
using rage.ToolLib;
using rage.ToolLib.Writer;

namespace rage.Compiler
{
    public interface IStringTable
    {
        void Add(Hash hash);
        int IndexOf(string value);
        void Serialize(IWriter writer);
    }

    /// <summary>
    /// Keeps each distinct string once, in the order first added.
    /// </summary>
    public class StringTable : IStringTable
    {
        private readonly List<string> m_strings = new List<string>();

        public void Add(Hash hash)
        {
            if (!m_strings.Contains(hash.Value))
            {
                m_strings.Add(hash.Value);
            }
        }

        public int IndexOf(string value)
        {
            return m_strings.IndexOf(value);
        }

        /// <summary>
        /// Writes the count, then each string's UTF-8 bytes followed by a zero byte.
        /// </summary>
        public void Serialize(IWriter writer)
        {
            writer.Write((uint)m_strings.Count);
            foreach (string value in m_strings)
            {
                writer.BinWriter.Write(Encoding.UTF8.GetBytes(value));
                writer.BinWriter.Write((byte)0);
            }
        }
    }
}
