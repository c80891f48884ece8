using System.IdentityModel.Tokens.Jwt;

namespace ZalvaNex.WindowsClient.Services;

public interface IAuthService {
    bool IsLoggedIn();
    Task Initialize();
    Task Authenticate(CancellationToken cancellationToken = default);
    Task Logout();
    Task<JwtSecurityToken> GetIdToken();
    Task<string> GetAccessToken();
}
