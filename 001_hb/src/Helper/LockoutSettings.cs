/*
 * Lazily created singleton that holds the lockout tuning read from appSettings: whether lockout is
 * on, the window in seconds counted from a first failure (Interval), the failure count that locks
 * (Limit), and the lockout length in seconds counted from the first lockout (Period). The values
 * are read once, on first access to Instance, and are not refreshed for the life of the process.
 */
using log4net;
using System;
using System.Configuration;

namespace hb.Helper
{
    sealed class LockoutSettings
    {
        private static readonly ILog log = LogManager.GetLogger("LockoutSettings");
        
        private static LockoutSettings _lockoutSettings = null;

        /// <summary>
        /// Built on first use, so appSettings are read at that moment and not before.
        /// </summary>
        public static LockoutSettings Instance
        {
            get
            {
                if (_lockoutSettings == null)
                {
                    _lockoutSettings = new LockoutSettings();
                }
                return _lockoutSettings;
            }
        }

        public bool IsActivated { get; private set; } = true;

        public int Interval { get; private set; } = 900; // 15 minutes by default

        public int Limit { get; private set; } = 3;

        public int Period { get; private set; } = 1800; // 30 minutes by default

        /// <summary>
        /// Each fallback matches its property initializer, so a missing or bad key leaves the same
        /// default either way.
        /// </summary>
        private LockoutSettings()
        {
            IsActivated = GetBoolSettings("LockoutActivated", true);
            Interval = GetIntegerSettings("LockoutInterval", 900);
            Limit = GetIntegerSettings("LockoutLimit", 3);
            Period = GetIntegerSettings("LockoutPeriod", 1800);

            log.Debug("Is Activated: " + IsActivated);
            log.Debug("Interval (s): " + Interval);
            log.Debug("Limit: " + Limit);
            log.Debug("Period (s): " + Period);
        }

        /// <summary>
        /// Returns the configured value only when it parses as a positive Int32. A missing, empty,
        /// non-numeric, zero or negative value gives defaultValue, e.g. LockoutLimit=0 gives 3.
        /// </summary>
        private static int GetIntegerSettings(string key, int defaultValue)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key is null or empty");
            }

            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                if (Int32.TryParse(value, out int intValue))
                {
                    if (intValue <= 0)
                    {
                        return defaultValue;
                    }
                    return intValue;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Accepts only what Boolean.TryParse accepts, i.e. true or false in any case. Values such
        /// as 1 or yes give defaultValue.
        /// </summary>
        private static bool GetBoolSettings(string key, bool defaultValue)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key is null or empty");
            }

            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                if (Boolean.TryParse(value, out bool boolValue))
                {
                    return boolValue;
                }
            }

            return defaultValue;
        }
    }
}
