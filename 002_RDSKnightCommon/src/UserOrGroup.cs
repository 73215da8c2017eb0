namespace RDS_Knight_Common
{
    using System.Net.NetworkInformation;

    /// <summary>
    /// A user or a group, by its name (DOMAIN\name or MACHINE\name), as the settings know it.
    /// </summary>
    public class UserOrGroup
    {
        /// <summary>
        /// In the Essentials edition every user shares the settings of this one entry.
        /// </summary>
        private const string SecurityEssentialsEditionName = "Everyone";

        public string Name;

        public UserOrGroup(string name)
        {
            this.Name = name;
        }

        public static UserOrGroup GetForSecurityEssentialsEdition()
        {
            return new UserOrGroup(SecurityEssentialsEditionName);
        }

        /// <summary>
        /// A machine outside any domain has an empty domain name, or "(none)" where the system
        /// reports it so.
        /// </summary>
        public static bool IsInDomain()
        {
            string domainName = GetDomainName();
            return !string.IsNullOrEmpty(domainName) && domainName != "(none)";
        }

        public static string GetDomainName()
        {
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }
    }
}
