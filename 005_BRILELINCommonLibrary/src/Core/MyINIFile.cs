using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BRILELIN.Core.Utilites
{
    /// <summary>
    /// INI 文件读写（[节] 键=值）。读不到时返回空字符串；写入时按需新建节和键。
    /// </summary>
    public class MyINIFile
    {
        private readonly string path;

        public MyINIFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Section and key names are trimmed and compared case-insensitively. The first matching
        /// section and the first matching key win.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            var lines = ReadLines();
            var start = FindSection(lines, section);
            if (start < 0) return string.Empty;
            for (var index = start + 1; index < lines.Count && !IsSection(lines[index]); index++)
            {
                // A line with no '=' or with '=' first is not a key. The value is everything after
                // the first '=', so "a=b=c" reads as "b=c".
                var separator = lines[index].IndexOf('=');
                if (separator > 0 && string.Equals(lines[index].Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return lines[index].Substring(separator + 1).Trim();
                }
            }
            return string.Empty;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            var lines = ReadLines();
            var start = FindSection(lines, section);
            // A new section is appended at the end of the file.
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                var index = start + 1;
                for (; index < lines.Count && !IsSection(lines[index]); index++)
                {
                    var separator = lines[index].IndexOf('=');
                    if (separator > 0 && string.Equals(lines[index].Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[index] = key + "=" + value;
                        // The whole file is rewritten as UTF-8. The value is stored untrimmed, and
                        // a newline in it would split the entry into separate lines.
                        File.WriteAllLines(path, lines, Encoding.UTF8);
                        return;
                    }
                }
                // A new key goes after the section's last line, before the next header.
                lines.Insert(index, key + "=" + value);
            }
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
        }

        private static int FindSection(List<string> lines, string section)
        {
            // All leading and trailing brackets are stripped, so "[ a ]" and "[[a]]" both match
            // section "a".
            return lines.FindIndex(line => IsSection(line) && string.Equals(line.Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSection(string line)
        {
            var trimmed = line.Trim();
            return trimmed.StartsWith("[") && trimmed.EndsWith("]");
        }
    }
}
