namespace Cross_platform.Server.Auth;

/// <summary>Bits on <see cref="AccountModel.Flags"/>.</summary>
public static class AccountFlags
{
    /// <summary>Admin rights.</summary>
    public const int Admin = 1 << 0;
}
