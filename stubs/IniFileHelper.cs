// Stand-in for the machine's IniFileHelper library, which cannot be had here: only the members
// that src/ calls, reading the file with ini-parser-netstandard.
using System.Collections.Generic;
using System.Linq;
using IniParser;

namespace IniFileHelper
{
    public static class IniHelper
    {
        /// <summary>
        /// Section names in file order.
        /// </summary>
        public static List<string> GetAllSectionNames(string path)
        {
            return new FileIniDataParser().ReadFile(path).Sections.Select(s => s.SectionName).ToList();
        }

        /// <summary>
        /// The keys and values of one section, in file order.
        /// </summary>
        public static bool GetAllKeyValues(string section, out string[] keys, out string[] values, string path)
        {
            var data = new FileIniDataParser().ReadFile(path)[section];
            keys = data.Select(k => k.KeyName).ToArray();
            values = data.Select(k => k.Value).ToArray();
            return true;
        }
    }
}
