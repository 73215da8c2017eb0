/*
 * Static helpers shared across the program: enum parsing by name, case-insensitive list overlap,
 * process bitness detection, base64 text conversion, command-line quoting, and retrieval of the
 * current user's group names through native bindings. GetGroups reads the Credentials singleton,
 * so calling it builds the credentials from the request if that has not happened yet.
 */
using hb.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace hb.Helper
{
    public static class Utils
    {
        private static readonly ILog log = LogManager.GetLogger("Utils");

        /// <summary>
        /// Enum.IsDefined with a string checks member names exactly, so only exact, case-sensitive
        /// names succeed; "post" or "1" fail for a member named POST. A null string makes
        /// Enum.IsDefined throw.
        /// </summary>
        internal static bool TryParseEnum<TEnum>(string enumValue, out TEnum retVal)
        {
            retVal = default(TEnum);
            bool success = Enum.IsDefined(typeof(TEnum), enumValue);
            if (success)
            {
                retVal = (TEnum)Enum.Parse(typeof(TEnum), enumValue);
            }
            return success;
        }
        
        /// <summary>
        /// Lowercases new copies of both lists, leaving the caller's lists untouched, and returns
        /// true on the first value found in list. A null list on either side gives false; a null
        /// element inside either list throws.
        /// </summary>
        public static bool ContainsOne(List<string> list, List<string> values)
        {
            if (list == null || values == null)
            {
                return false;
            }

            list = list.ConvertAll(s => s.ToLowerInvariant());
            values = values.ConvertAll(s => s.ToLowerInvariant());

            foreach (string value in values)
            {
                if (list.Contains(value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A 64-bit process returns true at once. On OS version 5.1 and later, a 32-bit process
        /// asks the IsWow64Process binding, and a failed call counts as false. Earlier versions
        /// always give false.
        /// </summary>
        internal static bool IsWow64()
        {
            if (IntPtr.Size == 8)
            {
                return true;
            }
            else if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) || 
                     Environment.OSVersion.Version.Major >= 6)
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    if (!NativeMethods.IsWow64Process(p.Handle, out bool retVal))
                    {
                        return false;
                    }
                    return retVal;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the newline-separated group text for the current domain login into a list. Empty
        /// entries, such as the one after a trailing newline, are dropped, and a failed lookup
        /// gives an empty list.
        /// </summary>
        internal static List<string> GetGroups()
        {
            List<string> userGroups = new List<string>();

            string groups = Utils.GetGroupsOf(Credentials.Current.DomainLogin);

            if (!string.IsNullOrEmpty(groups))
            {
                log.Debug("Groups: " + groups);
                foreach (string group in groups.Split(new[] { '\n' }))
                {
                    if (!string.IsNullOrEmpty(group))
                    {
                        userGroups.Add(group);
                    }
                }
            }

            return userGroups;
        }

        /// <summary>
        /// Empty or null text gives an empty string here, while DecodeBase64 turns empty input into
        /// null.
        /// </summary>
        internal static string EncodeBase64(Encoding encoding, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            byte[] textAsBytes = encoding.GetBytes(text);
            return Convert.ToBase64String(textAsBytes);
        }
        
        internal static string DecodeBase64(Encoding encoding, string encodedText)
        {
            if (string.IsNullOrEmpty(encodedText))
            {
                return null;
            }

            // Input that is not valid base64 makes Convert.FromBase64String throw a
            // FormatException.
            byte[] textAsBytes = Convert.FromBase64String(encodedText);
            return encoding.GetString(textAsBytes);
        }
        
        /// <summary>
        /// Quotes one command-line argument the way CommandLineToArgvW reads it back, so that
        /// spaces and quotes in it cannot split it into several arguments.
        /// </summary>
        internal static string QuoteArgument(string argument)
        {
            // A non-empty argument with no whitespace or quotes is returned unchanged. An empty
            // argument still falls through and becomes "", so it is not lost.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes matter only in front of a quote. There they are doubled and one more
                // is added to escape the quote, so a\"b becomes "a\\\"b". In front of any other
                // character they are copied unchanged.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them, so C:\my
            // dir\ becomes "C:\my dir\\".
            return builder.Append('\\', backslashes * 2).Append('"').ToString();
        }

        private static string GetGroupsOf(string login)
        {
            // A 1,048,576-character buffer for the native call to fill. The binding is chosen to
            // match the bitness of the running process.
            StringBuilder builder = new StringBuilder(1048576);

            bool result = false;
            if (Environment.Is64BitProcess)
            {
                result = NativeMethods.GetGroupsOf_x64(builder, login);
            }
            else
            {
                result = NativeMethods.GetGroupsOf_x86(builder, login);
            }

            if (result)
            {
                log.Debug("Retrieval of groups succeded for user: " + login);
                return builder.ToString();
            }
            else
            {
                log.Debug("Retrieval of groups failed for user: " + login);
                return "";
            }
        }
    }
}
