/*
 * Parses the CGI request once, when Instance is first touched. It takes the HTTP method from
 * REQUEST_METHOD, parameters from QUERY_STRING and, for POST, from the body on standard input, and
 * last the action parameter. Body values replace query-string values with the same name.
 * GetParameter returns the first value of a name or an empty string, and GetRemoteAppParameters
 * turns the remaining parameters into a quoted command-line fragment.
 */
using hb.Helper;
using log4net;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace hb.Model
{
    public sealed class Request
    {
        private static readonly ILog log = LogManager.GetLogger("Request");

        /// <summary>
        /// Static initializer: any exception during parsing, such as a bad method or an empty body,
        /// surfaces as a type initialization failure on first access to Instance.
        /// </summary>
        public static Request Instance { get; } = new Request();

        public HttpMethod Method { get; private set; }

        public HbAction Action { get; private set; }

        private NameValueCollection _parameters = new NameValueCollection();

        private Request()
        {
            // The order matters: the method decides whether the body is read, and the action is
            // looked up only after both sources are merged.
            GetHttpMethod();
            GetParametersFromQueryString();
            if (Method == HttpMethod.POST)
            {
                GetParametersFromBody();
            }
            GetHbAction();
        }

        private void GetHttpMethod()
        {
            string method = Environment.GetEnvironmentVariable("REQUEST_METHOD");
            log.Debug("HTTP Request Method: " + method);

            // The method must match an HttpMethod member name exactly. A missing REQUEST_METHOD
            // passes null, which makes the enum check throw.
            if (!Utils.TryParseEnum(method, out HttpMethod httpMethod))
            {
                throw new Exception("The Request HTTP method is invalid: " + method);
            }
            Method = httpMethod;
        }

        private void GetParametersFromQueryString()
        {
            string queryString = Environment.GetEnvironmentVariable("QUERY_STRING");
            if (!string.IsNullOrEmpty(queryString))
            {
                NameValueCollection parsedQueryString = new QueryStringParser(queryString);
                foreach (string key in parsedQueryString.AllKeys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Set keeps one value per key, and the indexer joins repeated values with
                        // commas, so a=1&a=2 is stored as the single value 1,2.
                        _parameters.Set(key, parsedQueryString[key]);
                    }
                }
            }
        }

        private void GetParametersFromBody()
        {
            string queryString = "";
            byte[] buffer = null;

            using (Stream stream = Console.OpenStandardInput())
            {
                using (BinaryReader binaryReader = new BinaryReader(stream))
                {
                    // CONTENT_LENGTH must be present and numeric, or int.Parse throws. ReadBytes
                    // returns fewer bytes if the stream ends early.
                    int length = int.Parse(Environment.GetEnvironmentVariable("CONTENT_LENGTH"));
                    buffer = binaryReader.ReadBytes(length);
                    queryString = Encoding.UTF8.GetString(buffer);
                }
            }

            if (string.IsNullOrEmpty(queryString))
            {
                // A POST with an empty body is rejected, so every POST must carry parameters.
                throw new Exception("The Request Body String is empty.");
            }

            NameValueCollection parsedBody = new QueryStringParser(queryString);
            foreach (string key in parsedBody.AllKeys)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    // Set overwrites, so a name given in both the query string and the body keeps
                    // the body's value.
                    _parameters.Set(key, parsedBody[key]);
                }
            }
        }

        private void GetHbAction()
        {
            string[] actions = _parameters.GetValues("action");
            if (actions == null || actions.Length == 0)
            {
                Action = HbAction.undefined;
                return;
            }

            log.Debug("Actions: " + string.Join(";", actions));
            // Only the first value is used, and it must match an HbAction name exactly, including
            // case; anything else becomes undefined. Because repeated values were joined,
            // action=lb&action=cp is seen as lb,cp and also becomes undefined.
            if (!Utils.TryParseEnum(actions[0], out HbAction action))
            {
                action = HbAction.undefined;
            }
            log.Debug("Action: " + action.ToString());
            Action = action;
        }

        /// <summary>
        /// Returns an empty string instead of null for a missing name or value, so callers need no
        /// null checks. Values of p and psw are kept out of the log.
        /// </summary>
        public string GetParameter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                log.Debug("No parameter name provided");
                return "";
            }

            string[] values = _parameters.GetValues(name);
            if (values == null || values.Length == 0)
            {
                log.Debug("Parameter with name '" + name + "': null or empty");
                return "";
            }
            if (!name.Equals("p") && !name.Equals("psw")) // do not log password
            {
                log.Debug("Parameter with name '" + name + "': " + values[0]);
            }
            return values[0];
        }

        public string GetRemoteAppParameters()
        {
            string remoteAppParameters = "";
            foreach (string key in _parameters.AllKeys)
            {
                // Skips id, action and the remoteapppost credentials. Every other non-empty
                // parameter becomes -name value with each part quoted, so size=800 x 600 gives
                // -size "800 x 600" followed by a space.
                if (!string.IsNullOrEmpty(key) && 
                    !key.Equals("id") && 
                    !key.Equals("action") && 
                    !key.Equals("user") && 
                    !key.Equals("psw"))
                {
                    string value = _parameters[key];
                    if (!string.IsNullOrEmpty(value))
                    {
                        remoteAppParameters += String.Format("{0} {1} ", Utils.QuoteArgument("-" + key), Utils.QuoteArgument(value));
                    }
                }
            }
            return remoteAppParameters;
        }
    }
}
