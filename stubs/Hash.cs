// Stand-in for the maker's audAssetBuilderCommon library: only what SpeechBuilder calls.
using System.Text;

namespace audAssetBuilderCommon
{
    public static class Hash
    {
        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-8 bytes, as given (no case folding).
        /// </summary>
        public static uint Generate(string value)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }
    }
}
