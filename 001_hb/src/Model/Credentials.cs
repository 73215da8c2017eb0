/*
 * Lazily created singleton that holds the domain, login and password of the current request and
 * checks them against Windows. The property initializers read the d, l and p parameters from
 * Request.Instance before the constructor body runs. The constructor then applies, in order, the
 * remoteapppost override, the mapping of @-prefixed logins through an INI file, and UPN resolution
 * through account lookups. DomainLogin and LocalLogin derive names from the result, and
 * ValidateCredentials performs a network logon with them.
 */
using hb.Helper;
using log4net;
using System;
using System.Text;

namespace hb.Model
{
    public sealed class Credentials
    {
        private static readonly ILog log = LogManager.GetLogger("Credential");

        private static Credentials _credentials = null;
        /// <summary>
        /// Appended to the registry install path to find the INI file that maps web credentials to
        /// Windows accounts.
        /// </summary>
        private const string WebCredentialsFilePath = "\\UserDesktop\\files\\webcredentials.ini";

        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_LOGON_NETWORK = 3;

        private const int ERROR_PASSWORD_MUST_CHANGE = 1907;
        private const int ERROR_PASSWORD_EXPIRED = 1330;

        /// <summary>
        /// GetParameter returns an empty string for a missing parameter, so these properties start
        /// out non-null.
        /// </summary>
        public string Domain { get; private set; } = Request.Instance.GetParameter("d");

        public string Login { get; private set; } = Request.Instance.GetParameter("l");

        public string Password { get; private set; } = Request.Instance.GetParameter("p");

        public static Credentials Current
        {
            get
            {
                if (_credentials == null)
                {
                    _credentials = new Credentials();
                }
                return _credentials;
            }
        }

        /// <summary>
        /// A missing domain is replaced by the machine name, so d empty with l=alice gives
        /// &lt;machine&gt;\alice. This string names the lockout file and the mutex, so it must stay
        /// the same for a given account.
        /// </summary>
        public string DomainLogin
        {
            get
            {
                string login = Domain + "\\" + Login;
                if (string.IsNullOrEmpty(Domain))
                {
                    login = Environment.MachineName + "\\" + Login;
                }
                log.Debug("Domain login: " + login);
                return login;
            }
        }
        
        public string LocalLogin
        {
            get
            {
                string login = "";
                // Returns the bare login only for a local account, meaning no domain or a domain
                // equal to the machine name (compared case-sensitively). A domain account gives an
                // empty string.
                if (string.IsNullOrEmpty(Domain) || Current.Domain.Equals(Environment.MachineName))
                {
                    login = Login;
                }
                log.Debug("Local login: " + login);
                return login;
            }
        }
        
        private Credentials()
        {
            // The override runs first, so the user and psw values of remoteapppost also pass
            // through the @ and UPN conversions below.
            OverrideCredentials();

            // if first char of login is "@"
            if (!string.IsNullOrEmpty(Login))
            {
                if (Login.StartsWith("@"))
                {
                    Login = Login.Substring(1); // cut "@" and keep the rest 
                    ConvertWebCredentialsToLogin();
                }
                // This check runs after the INI mapping, so a mapped WinUser that is itself a UPN
                // is also resolved.
                if (Login.Contains("@"))
                {
                    ConvertUPNToLogin();
                }
            }
        }

        private void OverrideCredentials()
        {
            // Only the remoteapppost action uses user and psw, and only non-empty values replace
            // those taken from l and p.
            if (Request.Instance.Action == HbAction.remoteapppost)
            {
                string login = Request.Instance.GetParameter("user");
                log.Debug("Application Login: " + login);
                if (!string.IsNullOrEmpty(login))
                {
                    Login = login;
                }

                string password = Request.Instance.GetParameter("psw");
                if (!string.IsNullOrEmpty(password))
                {
                    Password = password;
                }
            }
        }
        
        private void ConvertWebCredentialsToLogin()
        {
            IniFileParser iniFileParser = new IniFileParser(RegistryHelper.Instance.InstallPath + WebCredentialsFilePath);
            // Section names match case-insensitively. A missing section or WinUser key leaves
            // Login empty, and a file that yields no sections makes the IniFileParser constructor
            // throw.
            string section = Login.ToLowerInvariant();
            Login = iniFileParser.GetValue(section, "WinUser", true) ?? "";

            string webPassword = iniFileParser.GetValue(section, "WebPassword", true);
            // The password from p (or psw) must equal the stored web password before it is swapped
            // for the stored Windows password.
            if (Password == webPassword)
            {
                Password = iniFileParser.GetValue(section, "WinPassword", true) ?? "";
            }
            else
            {
                // Error - Password provided does not match web password
                // Login will be converted to local Windows login but with no password
                // This will cause error /l2 as there are no credentials for this local login
                Password = "";
            }
            
            log.Debug("Login: " + Login);
        }
        
        private void ConvertUPNToLogin()
        {
            try
            {
                // Two-pass lookup: the first call, with no SID buffer, reports the SID and domain
                // sizes needed, and the second call fills the buffers.
                byte[] sid = null;
                int sidLength = 0;
                StringBuilder referencedDomainName = new StringBuilder();
                int domainLength = referencedDomainName.Capacity;
                int sidType;

                int lastError = 0;

                // Calculate the size of the SID
                if (!NativeMethods.LookupAccountName(null, Login, sid, ref sidLength, referencedDomainName, ref domainLength, out sidType))
                {
                    lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    log.Debug("Lookup Account Name Error Code (1): " + lastError);
                    // Only these two error codes lead to the sized retry.
                    if (lastError == 122 || lastError == 1004)
                    {
                        // Allocate the necessary space and run the query again
                        sid = new byte[sidLength];
                        referencedDomainName.EnsureCapacity(domainLength);

                        if (!NativeMethods.LookupAccountName(null, Login, sid, ref sidLength, referencedDomainName, ref domainLength, out sidType))
                        {
                            lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            throw new Exception("Lookup Account Name Error Code (2): " + lastError);
                        }
                    }
                }

                StringBuilder accountName = new StringBuilder();
                int accountNameLength = accountName.Capacity;
                StringBuilder accountDomainName = new StringBuilder();
                int accountDomainNameLength = accountDomainName.Capacity;
                int accountType;

                // Maps the SID back to an account name and domain, so a UPN input ends as a plain
                // login plus domain.
                if (!NativeMethods.LookupAccountSid(null, sid, accountName, ref accountNameLength, accountDomainName, ref accountDomainNameLength, out accountType))
                {
                    lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    log.Debug("Lookup Account SID Error Code (1): " + lastError);
                    if (lastError == 122)
                    {
                        // Allocate the necessary space and run the query again
                        accountName.EnsureCapacity(accountNameLength);
                        accountDomainName.EnsureCapacity(accountDomainNameLength);

                        if (!NativeMethods.LookupAccountSid(null, sid, accountName, ref accountNameLength, accountDomainName, ref accountDomainNameLength, out accountType))
                        {
                            lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            throw new Exception("Lookup Account SID Error Code (2): " + lastError);
                        }
                    }
                }

                Login = accountName.ToString();
                Domain = accountDomainName.ToString();
            }
            catch (Exception ex)
            {
                log.Debug("An error occured while converting UPN to Windows login");
                log.Debug(ex.ToString());
                Domain = "";
                Login = "";
            }

            log.Debug("Domain from UPN: " + Domain);
            log.Debug("Login from UPN: " + Login);
        }
        
        public bool ValidateCredentials()
        {
            string domain = Domain.ToLowerInvariant();
            string login = Login.ToLowerInvariant();

            if (login.Contains("@"))
            {
                // login is a UPN, set domain to null for LogonUser function to work correctly
                domain = null;
            }
            else if (string.IsNullOrEmpty(domain))
            {
                // domain is not a UPN, nor in the form of domain/login
                // we assume that login provided is a local Windows login and we set domain to "."
                domain = ".";
            }

            IntPtr token = IntPtr.Zero;
            // The network logon type only checks the password; the returned token is closed right
            // after.
            bool areCredentialsValid = NativeMethods.LogonUser(login, domain, Password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, ref token);

            int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

            // These two errors mean the password was correct but must be changed, so they count as
            // valid credentials.
            if (lastError == ERROR_PASSWORD_MUST_CHANGE || lastError == ERROR_PASSWORD_EXPIRED)
            {
                log.Debug("Logon User Error Code: " + lastError);
                areCredentialsValid = true;
            }

            NativeMethods.CloseHandle(token);
            log.Debug("Are Credentials Valid: " + areCredentialsValid);

            return areCredentialsValid;
        }
    }
}
