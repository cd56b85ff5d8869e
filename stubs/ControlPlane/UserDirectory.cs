using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BelroRen.Stubs.ControlPlane;

/// <summary>
/// The users of appsettings.json's "Users" section, with the tokens handed out at sign-in; a changed
/// password lives in memory only.
/// </summary>
public sealed class UserDirectory
{
    public const string AccessTokenHeader = "X-BelroRen-AccessToken";

    private readonly ConcurrentDictionary<string, StandInUser> usersByName;
    private readonly ConcurrentDictionary<string, string> userNameByToken = new();

    public UserDirectory(IConfiguration configuration)
    {
        usersByName = new ConcurrentDictionary<string, StandInUser>(
            (configuration.GetSection("Users").Get<StandInUser[]>() ?? []).Select(user => KeyValuePair.Create(user.UserName, user)),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The user and a new random token, or null for a wrong user name or password.
    /// </summary>
    public (StandInUser User, string AccessToken)? SignIn(string userName, string password)
    {
        if (!usersByName.TryGetValue(userName, out var user) || user.Password != password)
        {
            return null;
        }

        var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        userNameByToken[accessToken] = user.UserName;
        return (user, accessToken);
    }

    /// <summary>
    /// The user whose token the request's header carries, or null for a missing or unknown token.
    /// </summary>
    public StandInUser? FindByToken(HttpRequest request)
    {
        var accessToken = request.Headers[AccessTokenHeader].ToString();
        return userNameByToken.TryGetValue(accessToken, out var userName) ? usersByName[userName] : null;
    }

    public void ChangePassword(StandInUser user, string newPassword) =>
        usersByName[user.UserName] = user with { Password = newPassword };
}

public sealed record StandInUser
{
    public string UserName { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string DashboardRole { get; init; } = string.Empty;
}
