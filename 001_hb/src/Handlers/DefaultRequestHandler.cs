using System;

using log4net;

namespace hb.Handlers
{
    /// <summary>
    /// Handler for a request with no known action: the login check alone, answering "ok" when it
    /// passes.
    /// </summary>
    class DefaultRequestHandler : AuthenticatedRequestHandler
    {
        private static readonly ILog log = LogManager.GetLogger("DefaultRequestHandler");

        protected override void ProcessAuthenticatedRequest()
        {
            log.Debug("Credentials accepted");
            Console.Write("ok");
        }
    }
}
