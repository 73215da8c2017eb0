/*
 * A NameValueCollection that fills itself from a query string or a full URL passed to the
 * constructor. Everything up to and including the first ? is dropped, and the rest is split on &.
 * Each name=value pair that has a non-empty name and a non-empty value is URL-decoded as UTF-8 and
 * added. A repeated name collects several values under one key.
 */
using log4net;
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;

namespace hb.Helper
{
    public class QueryStringParser : NameValueCollection
    {
        private static readonly ILog log = LogManager.GetLogger("QueryStringParser");

        public QueryStringParser(string queryStringOrUrl = null)
        {
            if (!string.IsNullOrEmpty(queryStringOrUrl))
            {
                Parse(queryStringOrUrl);
            }
        }

        private void Parse(string query)
        {
            if (!string.IsNullOrEmpty(query))
            {
                int index = query.IndexOf('?');
                if (index > -1 && query.Length >= index + 1)
                {
                    query = query.Substring(index + 1);
                }
                string[] pairs = query.Split(new[] { '&' });

                foreach (string pair in pairs)
                {
                    int separatorIndex = pair.IndexOf('=');
                    // A check of > 0 drops pairs with no = and pairs that start with =, such as
                    // =x. Only the first = splits, so a=b=c keeps b=c as the value.
                    if (separatorIndex > 0)
                    {
                        string key = pair.Substring(0, separatorIndex);
                        string value = pair.Substring(separatorIndex + 1);
                        // Empty values are never added, so a=&b=1 gives only b. Only the value is
                        // URL-decoded; the key is added as written.
                        if (!string.IsNullOrEmpty(value))
                        {
                            value = HttpUtility.UrlDecode(value, Encoding.UTF8);
                            Add(key, value);
                            if (!key.Equals("p") && !key.Equals("psw")) // do not log password
                            {
                                log.Debug("Add key / value: " + key + " / " + value);
                            }
                        }
                        else
                        {
                            log.Debug("Provided parameter is empty: " + key);
                        }
                    }
                }
            }
        }
    }
}
