/*
 * Loads an INI file once, in the constructor, and answers section/key lookups from the data held
 * in memory. The file is read first as UTF-16 and, if that gives no sections, read again as UTF-8.
 * If the file still gives no sections the constructor throws, so a constructed parser always holds
 * at least one section. GetValue never touches the file again.
 */
using IniParser;
using IniParser.Model;
using log4net;
using System;
using System.IO;
using System.Text;

namespace hb.Helper
{
    public class IniFileParser
    {
        private static readonly ILog log = LogManager.GetLogger("IniFileParser");

        private string _filePath;
        public IniData Data { get; private set; } = new IniData();

        public IniFileParser(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("File Path argument is null or empty");
            }
            _filePath = filePath;

            // Invalid lines are skipped instead of failing the whole parse, and the spacer around
            // = is set to empty.
            FileIniDataParser fileIniDataParser = new FileIniDataParser(new IniParser.Parser.IniDataParser
            {
                Configuration =
                {
                    SkipInvalidLines = true,
                    AssigmentSpacer = ""
                }
            });
            Encoding encoding = Encoding.Unicode;
            Data = fileIniDataParser.ReadFile(filePath, encoding);

            // An empty section list is taken as the sign that the encoding guess was wrong, and it
            // triggers the UTF-8 retry.
            if (Data.Sections.Count <= 0)
            {
                encoding = Encoding.UTF8;
                Data = fileIniDataParser.ReadFile(filePath, encoding);

                if (Data.Sections.Count <= 0)
                {
                    throw new Exception("Failed to parse ini file: " + filePath);
                }
            }
        }

        public string GetValue(string section, string key, bool ignoreCase = false)
        {
            if (string.IsNullOrEmpty(section))
            {
                throw new ArgumentException("section argument is null or empty");
            }
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("key argument is null or empty");
            }

            // Only the section name is compared case-insensitively. The key is then looked up in
            // the first matching section in the library's own way, and no matching section gives
            // null.
            if (ignoreCase)
            {
                foreach (SectionData sectionData in Data.Sections)
                {
                    if (sectionData.SectionName.ToLowerInvariant() == section.ToLowerInvariant())
                    {
                        return sectionData.Keys[key];
                    }
                }

                return null;
            }

            // The case-sensitive path indexes the parsed data directly by section and key.
            return Data[section][key];
        }
    }
}
