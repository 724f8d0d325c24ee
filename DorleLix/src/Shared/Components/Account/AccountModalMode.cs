namespace DorleLix.Modules.Shared.Components.Account
{
    /// <summary>
    /// The page the account modal shows.
    /// </summary>
    public enum AccountModalMode
    {
        Login,
        ForgotPassword,
        Profile
    }
}
