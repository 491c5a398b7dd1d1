/*
 * Reads and writes key=value lines of an INI file. Every call reads the whole file again and Write
 * rewrites it whole, so nothing is cached between calls, and a missing file reads as empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BastionCommonConst
{
    /// <summary>
    /// INI-файл настроек: ключи в секции с именем сборки, если секция не указана
    /// </summary>
    internal class IniFile
    {
        private readonly string FPath;
        /// <summary>
        /// The assembly that contains this class is used as the section when none is given.
        /// </summary>
        private readonly string FDefaultSection = Assembly.GetExecutingAssembly().GetName().Name;

        public IniFile(string AIniPath)
        {
            // The path is resolved against the current directory once, at construction.
            FPath = new FileInfo(AIniPath).FullName;
        }

        public string Read(string AKey, string ASection = null)
        {
            List<string> LLines = ReadLines();
            int LIndex = FindKey(LLines, AKey, ASection ?? FDefaultSection);
            // A missing key gives an empty string; the value is everything after the first '=',
            // trimmed, so "a = b=c" yields "b=c".
            return LIndex < 0 ? "" : LLines[LIndex].Substring(LLines[LIndex].IndexOf('=') + 1).Trim();
        }

        public void Write(string AKey, string AValue, string ASection = null)
        {
            List<string> LLines = ReadLines();
            string LSection = ASection ?? FDefaultSection;
            int LIndex = FindKey(LLines, AKey, LSection);
            if (LIndex >= 0)
                LLines[LIndex] = AKey + "=" + AValue;
            else
            {
                // Only an exact line match finds the header here; a new key goes right under it,
                // ahead of the section's other keys.
                int LSectionIndex = LLines.IndexOf("[" + LSection + "]");
                if (LSectionIndex < 0)
                {
                    LLines.Add("[" + LSection + "]");
                    LSectionIndex = LLines.Count - 1;
                }
                LLines.Insert(LSectionIndex + 1, AKey + "=" + AValue);
            }
            File.WriteAllLines(FPath, LLines);
        }

        public bool KeyExists(string AKey, string ASection = null)
        {
            return FindKey(ReadLines(), AKey, ASection ?? FDefaultSection) >= 0;
        }

        private List<string> ReadLines()
        {
            return File.Exists(FPath) ? new List<string>(File.ReadAllLines(FPath)) : new List<string>();
        }

        /// <summary>
        /// Returns the first matching line. Section and key comparisons are case-sensitive, and
        /// keys above any header never match, because the section passed in is never null.
        /// </summary>
        private static int FindKey(List<string> ALines, string AKey, string ASection)
        {
            string LCurrent = null;
            for (int i = 0; i < ALines.Count; i++)
            {
                string LLine = ALines[i].Trim();
                if (LLine.StartsWith("[") && LLine.EndsWith("]"))
                    LCurrent = LLine.Substring(1, LLine.Length - 2);
                else if (LCurrent == ASection && LLine.Contains("=") && LLine.Substring(0, LLine.IndexOf('=')).Trim() == AKey)
                    return i;
            }
            return -1;
        }
    }
}
