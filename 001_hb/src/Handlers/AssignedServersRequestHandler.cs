namespace hb.Handlers
{
    /// <summary>
    /// Handler for the srvassigned action: the servers assigned to the user or to their groups in
    /// servers.ini.
    /// </summary>
    class AssignedServersRequestHandler : AuthenticatedRequestHandler
    {
        protected override void ProcessAuthenticatedRequest()
        {
            WriteAssigned("servers.ini");
        }
    }
}
