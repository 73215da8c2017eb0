namespace hb.Handlers
{
    /// <summary>
    /// Handler for the assigned, mobileassigned and appspreview actions: the applications
    /// assigned to the user or to their groups in applications.ini.
    /// </summary>
    class AssignedRequestHandler : AuthenticatedRequestHandler
    {
        protected override void ProcessAuthenticatedRequest()
        {
            WriteAssigned("applications.ini");
        }
    }
}
