/*
 * Asks a local service which server to use for load balancing and writes its answer to standard
 * output. The constructor reads the service port from RegistryHelper. ProcessRequest builds a
 * loopback URL carrying the current login and domain, sends a GET request and writes the response
 * body unchanged. Any exception along the way is logged and replaced by the text
 * loadbalancing-off, so a failure still produces output.
 */
using System;
using System.IO;
using System.Net;

using hb;
using hb.Helper;
using hb.Model;

using log4net;

namespace hb.Handlers
{
    class LoadBalancingRequestHandler : RequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger("LoadBalancingRequestHandler");

        private int _port;

        public LoadBalancingRequestHandler()
        {
            // The port is fixed at construction, so later changes to
            // RegistryHelper.Instance.PortSvce do not reach this instance.
            _port = RegistryHelper.Instance.PortSvce;

            log.Debug("SVCE Port: " + _port);
        }

        public override void ProcessRequest()
        {
            try
            {
                var uri = GetUriString();
                var response = SendRequest(uri);

                Console.Write(response);
            }
            catch (Exception ex)
            {
                log.Error("An error occured while processing request");
                log.Error(ex.ToString());

                // This fallback answer is written in place of a server choice whenever building
                // the URL, the request or reading the body throws.
                Console.Write("loadbalancing-off");
            }
        }

        private string GetUriString()
        {
            var login = Credentials.Current.Login;
            var domain = Credentials.Current.Domain;

            var uri = string.Format("http://127.0.0.1:{0}/loadbalancing/chooseserver", _port);

            // The domain is sent only together with a login. For example, login "a b" and domain
            // "D" give ?l=a%20b&d=D, while an empty login drops both parameters.
            if (!string.IsNullOrEmpty(login))
            {
                var parameters = string.Format("?l={0}", Uri.EscapeDataString(login));

                if (!string.IsNullOrEmpty(domain))
                {
                    parameters += string.Format("&d={0}", Uri.EscapeDataString(domain));
                }

                uri += parameters;
            }

            log.Debug("URI: " + uri);

            return uri;
        }

        private string SendRequest(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentException("uri argument is null or empty");
            }

            string responseBody = "";

            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var streamReader = new StreamReader(stream))
                    {
                        responseBody = streamReader.ReadToEnd();
                    }
                }
            }

            log.Debug("URI Response: " + responseBody);

            return responseBody;
        }
    }
}
