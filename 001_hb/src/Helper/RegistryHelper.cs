/*
 * Lazily created singleton that reads install-related settings from HKEY_LOCAL_MACHINE once, on
 * first access to Instance. WebRootPath and PortSvce fall back to built-in defaults when their
 * values are absent.
 */
using log4net;
using Microsoft.Win32;

namespace hb.Helper
{
    sealed class RegistryHelper
    {
        private static readonly ILog log = LogManager.GetLogger("RegistryHelper");

        private static RegistryHelper _registryHelper = null;

        public static RegistryHelper Instance
        {
            get
            {
                if (_registryHelper == null)
                {
                    _registryHelper = new RegistryHelper();
                }
                return _registryHelper;
            }
        }

        public string InstallPath
        {
            get;
            private set;
        } = "";

        public string WebRootPath
        {
            get;
            private set;
        } = "\\Clients\\www";

        public int PortSvce
        {
            get;
            private set;
        } = 19955;

        private RegistryHelper()
        {
            // The default passed here is null, so a missing key or value sets InstallPath to null,
            // not to its empty initializer. Paths built by appending to it then start without a
            // root.
            InstallPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Digital River", "installpath", null);
            log.Debug("Install Path: " + InstallPath);

            WebRootPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Digital River\JWTS", "webrootpath", @"\Clients\www");
            log.Debug("Web Root Path: " + WebRootPath);

            // The value is cast to string and parsed. A non-numeric value leaves PortSvce at its
            // initializer.
            if (int.TryParse((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Digital River\JWTS", "PortSvce", @"19955"), out int portSvce))
            {
                PortSvce = portSvce;
                log.Debug("Service Enterprise Port: " + PortSvce);
            }
        }
    }
}
