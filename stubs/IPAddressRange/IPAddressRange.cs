// Stand-in for the IPAddressRange package, which no registry here serves: a small working
// replacement holding only the two members that RDPDefenderSettings calls.
namespace RDS_Knight_Common
{
    using System;
    using System.Net;

    public class IPAddressRange
    {
        public IPAddress Begin;
        public IPAddress End;

        /// <summary>
        /// Reads one address ("10.0.0.1"), a network ("10.0.0.0/8") or a range ("10.0.0.1-10.0.0.9").
        /// </summary>
        public static IPAddressRange Parse(string ipRangeString)
        {
            string[] range = ipRangeString.Trim().Split('-');
            if (range.Length == 2)
            {
                return new IPAddressRange() { Begin = IPAddress.Parse(range[0].Trim()), End = IPAddress.Parse(range[1].Trim()) };
            }

            string[] network = range[0].Split('/');
            byte[] begin = IPAddress.Parse(network[0]).GetAddressBytes();
            byte[] end = (byte[])begin.Clone();
            if (network.Length == 2)
            {
                int prefixLength = int.Parse(network[1]);
                if (prefixLength < 0 || prefixLength > begin.Length * 8)
                {
                    throw new FormatException("Invalid prefix length: " + network[1]);
                }
                for (int i = 0; i < begin.Length; i++)
                {
                    int bits = Math.Max(0, Math.Min(8, prefixLength - i * 8));
                    byte mask = (byte)(0xFF00 >> bits);
                    begin[i] &= mask;
                    end[i] |= (byte)~mask;
                }
            }
            return new IPAddressRange() { Begin = new IPAddress(begin), End = new IPAddress(end) };
        }

        /// <summary>
        /// One address alone, else "begin-end", both of which Parse reads back.
        /// </summary>
        public override string ToString()
        {
            return Begin.Equals(End) ? Begin.ToString() : Begin + "-" + End;
        }
    }
}
