// Stand-in for MaxMind's legacy GeoIP reader, which no registry here serves: a small working
// replacement with only the members that the service calls, reading the legacy GeoIP country
// database (GeoIP.dat) for IPv4 addresses.
namespace RDS_Knight_Common.GeoIP
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    public class LookupService
    {
        /// <summary>
        /// The whole database is read into memory, whatever the options.
        /// </summary>
        public const int GEOIP_MEMORY_CACHE = 1;

        /// <summary>
        /// A pointer at or above this value ends the walk: the rest is an index into CountryCodes.
        /// </summary>
        private const int CountryBegin = 16776960;

        private const int RecordLength = 3;

        /// <summary>
        /// The format's fixed table of country codes, by index.
        /// </summary>
        private static readonly string[] CountryCodes =
        {
            "--", "AP", "EU", "AD", "AE", "AF", "AG", "AI", "AL", "AM", "CW", "AO", "AQ", "AR", "AS", "AT",
            "AU", "AW", "AZ", "BA", "BB", "BD", "BE", "BF", "BG", "BH", "BI", "BJ", "BM", "BN", "BO", "BR",
            "BS", "BT", "BV", "BW", "BY", "BZ", "CA", "CC", "CD", "CF", "CG", "CH", "CI", "CK", "CL", "CM",
            "CN", "CO", "CR", "CU", "CV", "CX", "CY", "CZ", "DE", "DJ", "DK", "DM", "DO", "DZ", "EC", "EE",
            "EG", "EH", "ER", "ES", "ET", "FI", "FJ", "FK", "FM", "FO", "FR", "SX", "GA", "GB", "GD", "GE",
            "GF", "GH", "GI", "GL", "GM", "GN", "GP", "GQ", "GR", "GS", "GT", "GU", "GW", "GY", "HK", "HM",
            "HN", "HR", "HT", "HU", "ID", "IE", "IL", "IN", "IO", "IQ", "IR", "IS", "IT", "JM", "JO", "JP",
            "KE", "KG", "KH", "KI", "KM", "KN", "KP", "KR", "KW", "KY", "KZ", "LA", "LB", "LC", "LI", "LK",
            "LR", "LS", "LT", "LU", "LV", "LY", "MA", "MC", "MD", "MG", "MH", "MK", "ML", "MM", "MN", "MO",
            "MP", "MQ", "MR", "MS", "MT", "MU", "MV", "MW", "MX", "MY", "MZ", "NA", "NC", "NE", "NF", "NG",
            "NI", "NL", "NO", "NP", "NR", "NU", "NZ", "OM", "PA", "PE", "PF", "PG", "PH", "PK", "PL", "PM",
            "PN", "PR", "PS", "PT", "PW", "PY", "QA", "RE", "RO", "RU", "RW", "SA", "SB", "SC", "SD", "SE",
            "SG", "SH", "SI", "SJ", "SK", "SL", "SM", "SN", "SO", "SR", "ST", "SV", "SY", "SZ", "TC", "TD",
            "TF", "TG", "TH", "TJ", "TK", "TM", "TN", "TO", "TL", "TR", "TT", "TV", "TW", "TZ", "UA", "UG",
            "UM", "US", "UY", "UZ", "VA", "VC", "VE", "VG", "VI", "VN", "VU", "WF", "WS", "YE", "YT", "RS",
            "ZA", "ZM", "ME", "ZW", "A1", "A2", "O1", "AX", "GG", "IM", "JE", "BL", "MF", "BQ", "SS", "O1"
        };

        private readonly byte[] Database;

        public LookupService(string databaseFile, int options)
        {
            this.Database = File.ReadAllBytes(databaseFile);
        }

        /// <summary>
        /// Walks the tree of 6-byte records (two 3-byte little-endian pointers each) from record 0
        /// by the address's bits, from the highest. Null for an address with no country of the
        /// project's list, and for any address that is not IPv4.
        /// </summary>
        public Country GetCountry(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            byte[] bytes = address.GetAddressBytes();
            uint ip = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            int offset = 0;
            for (int bit = 31; bit >= 0; bit--)
            {
                int position = 2 * RecordLength * offset + (((ip >> bit) & 1) == 1 ? RecordLength : 0);
                if (position + RecordLength > this.Database.Length)
                {
                    return null;
                }

                int pointer = this.Database[position] | this.Database[position + 1] << 8 | this.Database[position + 2] << 16;
                if (pointer >= CountryBegin)
                {
                    int index = pointer - CountryBegin;
                    return index < CountryCodes.Length ? Country.GetByCode(CountryCodes[index]) : null;
                }
                offset = pointer;
            }
            return null;
        }
    }
}
