using System;
using System.IO;
using System.Text;

using hb.Helper;

using log4net;

namespace hb.Handlers
{
    /// <summary>
    /// Handler for the remoteappget action: writes the launch line stored for the request's id and
    /// deletes it, so that each line is fetched once.
    /// </summary>
    class RemoteAppGetRequestHandler : RequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger("RemoteAppGetRequestHandler");

        public override void ProcessRequest()
        {
            string fileName = RemoteAppPostRequestHandler.GetFileName();
            string line = Utils.DecodeBase64(Encoding.UTF8, File.ReadAllText(fileName));
            File.Delete(fileName);
            log.Debug("Remote application fetched: " + fileName);

            Console.Write(line);
        }
    }
}
