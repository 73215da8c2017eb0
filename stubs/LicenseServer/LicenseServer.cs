// Stand-in for the licence server, which these machines can't reach: it refuses every key.
namespace RDS_Knight_Common
{
    public class LicenseServer
    {
        public static bool Accepts(string key)
        {
            return false;
        }
    }
}
