namespace qualetro.models;

/// <summary>
/// The user name and password a sign-in form posts.
/// </summary>
public class UserLogin
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
