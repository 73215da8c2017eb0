namespace RDS_Knight_Common
{
    using System;
    using System.Globalization;
    using System.IO;
    using log4net;

    public enum LicenseType
    {
        Trial,
        Full
    }

    /// <summary>
    /// The licence of license.lic in the current folder, one field a line: type (Trial or Full),
    /// edition, expiry date (yyyy-MM-dd) and key. It is valid only when the licence server accepts
    /// the key and the expiry date is not past. With no readable file it is neither valid nor the
    /// Essentials edition.
    /// </summary>
    public class License
    {
        private static readonly ILog log = LogManager.GetLogger("License");

        private const string FilePath = "license.lic";
        private const string SecurityEssentialsEdition = "Essentials";

        public LicenseType Type { get; private set; }

        public bool IsSecurityEssentialsEdition { get; private set; }

        public int RemainingDays { get; private set; }

        public bool IsValid { get; private set; }

        public static License Load()
        {
            License license = new License();
            if (File.Exists(FilePath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(FilePath);
                    license.Type = (LicenseType)Enum.Parse(typeof(LicenseType), lines[0].Trim(), true);
                    license.IsSecurityEssentialsEdition = lines[1].Trim() == SecurityEssentialsEdition;
                    license.RemainingDays = (DateTime.ParseExact(lines[2].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture) - DateTime.Today).Days;
                    license.IsValid = license.RemainingDays >= 0 && LicenseServer.Accepts(lines[3].Trim());
                }
                catch (Exception ex)
                {
                    log.Error("The licence file could not be read: " + ex.Message);
                    license = new License();
                }
            }
            log.Info("Licence valid [" + license.IsValid + "]");
            return license;
        }
    }
}
