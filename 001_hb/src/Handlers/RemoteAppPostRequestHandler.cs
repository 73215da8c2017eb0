using System;
using System.IO;
using System.Text;

using hb.Helper;
using hb.Model;

using log4net;

namespace hb.Handlers
{
    /// <summary>
    /// Handler for the remoteapppost action: stores the launch line of a remote application,
    /// Base64-encoded, in a file named after the request's id, for remoteappget to fetch.
    /// </summary>
    class RemoteAppPostRequestHandler : AuthenticatedRequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger("RemoteAppPostRequestHandler");

        internal const string RemoteAppDirectory = "remoteapp";

        protected override void ProcessAuthenticatedRequest()
        {
            string line = string.Format("-user {0} -psw {1} {2}",
                Utils.QuoteArgument(Credentials.Current.Login),
                Utils.QuoteArgument(Credentials.Current.Password),
                Request.Instance.GetRemoteAppParameters());

            if (!Directory.Exists(RemoteAppDirectory))
            {
                Directory.CreateDirectory(RemoteAppDirectory);
            }

            string fileName = GetFileName();
            File.WriteAllText(fileName, Utils.EncodeBase64(Encoding.UTF8, line));
            log.Debug("Remote application stored: " + fileName);

            Console.Write("ok");
        }

        /// <summary>
        /// Only the file name part of the id is kept, so an id cannot reach outside the folder.
        /// </summary>
        internal static string GetFileName()
        {
            return Path.Combine(RemoteAppDirectory, Path.GetFileName(Request.Instance.GetParameter("id")));
        }
    }
}
