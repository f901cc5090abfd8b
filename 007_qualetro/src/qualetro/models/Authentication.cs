/*
 * Checks sign-in credentials: user logins go to the account list, which may return null, and the
 * admin login is an exact, case-sensitive match against the configured name and password.
 */
using qualetro.data;

namespace qualetro.models;

public class Authentication(IAccountList accountList, ILoginOptions loginOptions) : IAuthentication
{
    public Account? IsUserAuthenticated(UserLogin userLogin) => accountList.AuthenticateAccount(userLogin.UserName, userLogin.Password);

    /// <summary>
    /// ILoginOptions holds the admin password decrypted in memory.
    /// </summary>
    public bool IsAdminAuthenticated(UserLogin userLogin) =>
        userLogin.UserName == loginOptions.AdminUserName && userLogin.Password == loginOptions.AdminPassword;
}
