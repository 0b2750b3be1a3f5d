// Stand-in for the maker's rage.ToolLib library: only what SpeechBuilder calls.
using System;

namespace rage.ToolLib
{
    public class Hash
    {
        public string Value { get; set; }
    }

    public static class PlatformSpecific
    {
        /// <summary>
        /// PS3 and XENON (in any case) are big-endian; anything else, or no platform, is not.
        /// </summary>
        public static bool IsBigEndian(string platform)
        {
            return string.Equals(platform, "PS3", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(platform, "XENON", StringComparison.OrdinalIgnoreCase);
        }
    }
}
