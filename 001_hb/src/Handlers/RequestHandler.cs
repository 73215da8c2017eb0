/*
 * Base class for handlers whose ProcessRequest does all the work and returns nothing.
 */
namespace hb.Handlers
{
    public abstract class RequestHandler
    {
        public abstract void ProcessRequest();
    }
}
