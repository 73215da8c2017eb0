using System;
using System.Collections.Generic;
using System.IO;

using hb;
using hb.Helper;
using hb.Model;

using IniParser.Model;
using log4net;

namespace hb.Handlers
{
    /// <summary>
    /// Base for the actions done for a user: the login check runs first, and only a valid login
    /// that is not locked goes on to the action itself.
    /// </summary>
    abstract class AuthenticatedRequestHandler : RequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger("AuthenticatedRequestHandler");

        public override void ProcessRequest()
        {
            bool valid = Credentials.Current.ValidateCredentials();

            if (new LockoutController().IsAccountLocked(valid))
            {
                log.Info("Account is locked: " + Credentials.Current.DomainLogin);
                Console.Write("/l1");
            }
            else if (!valid)
            {
                log.Info("Invalid credentials: " + Credentials.Current.DomainLogin);
                Console.Write("/l2");
            }
            else
            {
                ProcessAuthenticatedRequest();
            }
        }

        protected abstract void ProcessAuthenticatedRequest();

        /// <summary>
        /// Writes, one a line, the sections of the given file of the UserDesktop\files folder
        /// whose Users key (names separated by ';') holds the user's login, domain login or one of
        /// their groups.
        /// </summary>
        protected static void WriteAssigned(string fileName)
        {
            string filePath = Path.Combine(RegistryHelper.Instance.InstallPath, "UserDesktop", "files", fileName);
            IniFileParser iniFileParser = new IniFileParser(filePath);

            List<string> userNames = Utils.GetGroups();
            userNames.Add(Credentials.Current.Login);
            userNames.Add(Credentials.Current.DomainLogin);

            foreach (SectionData section in iniFileParser.Data.Sections)
            {
                string users = section.Keys["Users"] ?? "";
                if (Utils.ContainsOne(new List<string>(users.Split(new[] { ';' })), userNames))
                {
                    log.Debug("Assigned from " + fileName + ": " + section.SectionName);
                    Console.WriteLine(section.SectionName);
                }
            }
        }
    }
}
