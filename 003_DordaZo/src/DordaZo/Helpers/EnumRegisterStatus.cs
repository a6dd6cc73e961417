namespace DordaZo.Helpers
{
    /// <summary>
    /// Licence registration states shown by RegistrationStatus and set by Utility.GetAppStatus.
    /// </summary>
    public enum EnumRegisterStatus
    {
        Unknown,
        Registered,
        Expired,
        Trial,
        Unregistered
    }
}
