namespace RDS_Knight_Common
{
    /// <summary>
    /// The built-in security modes. Each member's name is also the name of its profile file
    /// (SecurityModes\&lt;name&gt;.ini) and of its settings value.
    /// </summary>
    public enum SecurityModeBase
    {
        kiosk,
        secured,
        windows
    }
}
