namespace RDS_Knight_Common
{
    using System.Globalization;
    using System.IO;
    using System.Text;
    using IniParser;

    /// <summary>
    /// Looks up the texts of the Localization data beside the library: one INI file per language,
    /// named after its two-letter code, with English as the fallback for a missing file or key.
    /// </summary>
    public class Lang
    {
        private const string DefaultLanguage = "en";

        public static string Translate(string section, string key)
        {
            string translation = Read(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, section, key);
            if (string.IsNullOrEmpty(translation))
            {
                translation = Read(DefaultLanguage, section, key);
            }
            return translation;
        }

        private static string Read(string language, string section, string key)
        {
            string filePath = Path.Combine(Path.GetDirectoryName(typeof(Lang).Assembly.Location), "Localization", language + ".ini");
            if (!File.Exists(filePath))
            {
                return null;
            }
            return new FileIniDataParser().ReadFile(filePath, Encoding.UTF8)[section]?[key];
        }
    }
}
