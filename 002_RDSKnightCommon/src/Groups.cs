namespace RDS_Knight_Common
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The groups of an account, from the native groups library of the process's bitness.
    /// </summary>
    public class Groups
    {
        [DllImport("groups.dll", EntryPoint = "GetGroupsOf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern bool GetGroupsOf_x86(StringBuilder groups, string login);

        [DllImport("groups_x64.dll", EntryPoint = "GetGroupsOf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern bool GetGroupsOf_x64(StringBuilder groups, string login);

        /// <summary>
        /// The groups as MACHINE\Group or DOMAIN\Group; none when the account is unknown.
        /// </summary>
        public static List<string> GetGroupsOf(string username)
        {
            var groups = new List<string>();
            var builder = new StringBuilder(1048576);
            bool result = Environment.Is64BitProcess ? GetGroupsOf_x64(builder, username) : GetGroupsOf_x86(builder, username);
            if (result)
            {
                foreach (string group in builder.ToString().Split('\n'))
                {
                    if (!string.IsNullOrEmpty(group))
                    {
                        groups.Add(group);
                    }
                }
            }
            return groups;
        }
    }
}
