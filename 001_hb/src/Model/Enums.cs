/*
 * Enumerations for handler actions and for the two HTTP verbs, GET and POST.
 */
namespace hb.Model
{
    public enum HbAction
    {
        lb, srvassigned, assigned, mobileassigned, appspreview, cp, remoteapppost, remoteappget, undefined
    }

    public enum HttpMethod
    {
        GET, POST
    }
}
