namespace hb.Handlers
{
    /// <summary>
    /// Handler for the corporate portal: the user's applications, then their servers.
    /// </summary>
    class CorporatePortalRequestHandler : AuthenticatedRequestHandler
    {
        protected override void ProcessAuthenticatedRequest()
        {
            WriteAssigned("applications.ini");
            WriteAssigned("servers.ini");
        }
    }
}
