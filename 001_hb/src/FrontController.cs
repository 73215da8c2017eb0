/*
 * Chooses the request handler for the current CGI request from its parsed action and runs it.
 * Building a FrontController reads Request.Instance, which forces the whole request to be parsed
 * at that point. ProcessRequest must then be called on the same instance to pass control to the
 * chosen handler.
 */
using hb.Handlers;
using hb.Model;
using log4net;

namespace hb
{
    class FrontController
    {
        private static readonly ILog log = LogManager.GetLogger("FrontController");

        private RequestHandler _handler;

        public FrontController()
        {
            log.Info("Processing action: " + Request.Instance.Action);

            // Three actions (assigned, mobileassigned, appspreview) share one handler. Any action
            // not listed, including undefined from a missing or unrecognized action parameter,
            // goes to the default handler.
            switch (Request.Instance.Action)
            {
                case HbAction.lb:
                    _handler = new LoadBalancingRequestHandler();
                    break;
                case HbAction.srvassigned:
                    _handler = new AssignedServersRequestHandler();
                    break;
                case HbAction.assigned:
                case HbAction.mobileassigned:
                case HbAction.appspreview:
                    _handler = new AssignedRequestHandler();
                    break;
                case HbAction.cp:
                    _handler = new CorporatePortalRequestHandler();
                    break;
                case HbAction.remoteapppost:
                    _handler = new RemoteAppPostRequestHandler();
                    break;
                case HbAction.remoteappget:
                    _handler = new RemoteAppGetRequestHandler();
                    break;
                default:
                    _handler = new DefaultRequestHandler();
                    break;
            }
        }

        public void ProcessRequest()
        {
            _handler.ProcessRequest();
        }
    }
}
