/*
 * Per-account lockout record, kept as one semicolon-separated line in lockout/<login>.csv relative
 * to the working directory. Read parses the file into an instance, Write creates the directory and
 * the file, and Delete removes the file. The properties judge the record against LockoutSettings
 * using Now, which is fixed when the instance is built. LockoutController calls these while
 * holding the account's mutex.
 */
using hb.Helper;
using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace hb.Model
{
    class Lockout
    {
        private static readonly ILog log = LogManager.GetLogger("Lockout");

        private const string LockoutDirectory = "lockout";

        public string Login { get; private set; }

        public int ConsecutiveFailures { get; set; }

        public DateTime FirstFailure { get; private set; }

        public DateTime? FirstLockout { get; set; }
        
        /// <summary>
        /// Captured once per instance, so every check on the same object uses the same moment; a
        /// record read from disk is judged at read time.
        /// </summary>
        public readonly DateTime Now = DateTime.UtcNow;

        private Lockout(string[] values)
        {
            // CSV string <1>;<2>;<3>;<4>
            // where 1 = Login, 2 = Consecutive Failures, 3 = First Failure, 4 = First Lockout (optional)
            
            if (values.Length != 4)
            {
                // A record written by ToCsvString always has three semicolons, with an empty
                // fourth field when there is no lockout.
                throw new ArgumentException("CSV string does not use the expected semicolon separator");
            }
            
            if (!string.IsNullOrEmpty(values[0]))
            {
                // Logins read from the file are lowercased, while new records keep the case of
                // DomainLogin.
                Login = values[0].ToLowerInvariant();
            }
            
            // A count of zero or less throws. A count that does not parse leaves
            // ConsecutiveFailures at 0, which IsLocked treats as below any Limit, since Limit is
            // always positive.
            if (Int32.TryParse(values[1], out int consecutiveFailures))
            {
                if (consecutiveFailures <= 0)
                {
                    throw new ArgumentException("Consecutive failures must be greater than zero");
                }
                
                ConsecutiveFailures = consecutiveFailures;
            }
            
            // A date without an offset is read as UTC and then kept in UTC. A date that fails to
            // parse leaves FirstFailure at DateTime.MinValue, which puts the record outside the
            // interval.
            if (DateTime.TryParse(values[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime firstFailure))
            {
                FirstFailure = firstFailure.ToUniversalTime();
            }

            if (string.IsNullOrEmpty(values[3]))
            {
                FirstLockout = null;
            }
            else
            {
                if (DateTime.TryParse(values[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime firstLockout))
                {
                    FirstLockout = firstLockout.ToUniversalTime();
                }
                else
                {
                    FirstLockout = null;
                }
            }

            log.Debug("Login: " + Login);
            log.Debug("Consecutive Failures: " + ConsecutiveFailures);
            log.Debug("First Failure: " + FirstFailure);
            log.Debug("First Lockout: " + FirstLockout);
        }

        /// <summary>
        /// Starts a fresh record for the current account: one failure at Now and no lockout yet.
        /// </summary>
        public Lockout()
        {
            Login = Credentials.Current.DomainLogin;
            ConsecutiveFailures = 1;
            FirstFailure = Now;
            FirstLockout = null;
            
            log.Debug("Login: " + Login);
            log.Debug("Consecutive Failures: " + ConsecutiveFailures);
            log.Debug("First Failure: " + FirstFailure);
        }
        
        public bool IsLocked
        {
            get
            {
                // Locked means the count has reached Limit and either the failure window or the
                // lockout period is still open. For example, with Limit 3 a third failure 200 s
                // after the first locks the account, because 200 ≤ 900.
                if (ConsecutiveFailures >= LockoutSettings.Instance.Limit)
                {
                    if (IsInLockoutInterval || IsInLockoutPeriod)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsInLockoutInterval
        {
            get
            {
                // Measured from the first failure, not the latest, and inclusive: exactly 900 s
                // after it still counts under the default Interval.
                TimeSpan timeSpan = Now.Subtract(FirstFailure);
                if (timeSpan.TotalSeconds <= LockoutSettings.Instance.Interval)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsInLockoutPeriod
        {
            get
            {
                if (FirstLockout == null)
                {
                    return false;
                }

                // Measured from FirstLockout and inclusive, so under the default Period a lockout
                // set at 200 s lasts through 2000 s.
                TimeSpan timeSpan = Now.Subtract(FirstLockout.Value);
                if (timeSpan.TotalSeconds <= LockoutSettings.Instance.Period)
                {
                    return true;
                }
                return false;
            }
        }

        private string ToCsvString()
        {
            string csvString;
            
            if (FirstLockout != null)
            {
                // The O format on UTC values keeps the Z marker, which the reader's UTC parse
                // restores exactly.
                csvString = string.Format("{0};{1};{2};{3}",
                    Login,
                    ConsecutiveFailures,
                    FirstFailure.ToString("O"), // Round-trip date/time pattern
                    FirstLockout.Value.ToString("O")); // Round-trip date/time pattern
            }
            else
            {
                csvString = string.Format("{0};{1};{2};",
                    Login,
                    ConsecutiveFailures,
                    FirstFailure.ToString("O")); // Round-trip date/time pattern
            }
            
            return csvString;
        }

        public static Lockout Read()
        {
            Lockout lockout = null;

            string fileName = GetFileName();
            if (File.Exists(fileName))
            {
                // Uses the same encoding as Write. An existing but empty file throws here, and a
                // malformed line throws in the constructor; LockoutController's catch then reports
                // the account as not locked.
                string csvString = File.ReadAllText(fileName, Encoding.Default);
                
                if (string.IsNullOrEmpty(csvString))
                {
                    throw new ArgumentException("CSV string is null or empty");
                }

                lockout = new Lockout(csvString.Split(new[] { ';' }));
            }

            return lockout;
        }
        
        public static void Write(Lockout lockout)
        {
            log.Debug("Write updated lockout status");

            if (lockout == null)
            {
                throw new ArgumentException("Lockout object is null");
            }

            string fileName = GetFileName();
            string csvString = lockout.ToCsvString();
            
            // The paths are relative, so the lockout directory is created in the process's current
            // working directory.
            if (!Directory.Exists(LockoutDirectory))
            {
                Directory.CreateDirectory(LockoutDirectory);
            }
            
            // Create index.html to prevent forbidden access to lockout/ directory
            string indexFile = LockoutDirectory + "/" + "index.html";
            if (!File.Exists(indexFile))
            {
                File.WriteAllText(indexFile, "<html><head></head><body></body></html>");
            }
            
            File.WriteAllText(fileName, csvString, Encoding.Default);
        }

        public static void Delete()
        {
            string fileName = GetFileName();
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        public static string GetFileName()
        {
            if (string.IsNullOrEmpty(Credentials.Current.DomainLogin))
            {
                throw new ArgumentException("Login is null or empty");
            }

            // Both backslash and slash become __, so the domain separator does not create a
            // subdirectory. For example, CORP\alice gives lockout/CORP__alice.csv.
            string login = Credentials.Current.DomainLogin.Replace("\\", "__").Replace("/", "__");
            return LockoutDirectory + "/" + login + ".csv";
        }
    }
}
