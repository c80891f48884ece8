/*
 * Auth0 sign-in settings; AuthService reads only Audience, and LogoutRedirectUri has a default.
 */
namespace ZalvaNex.WindowsClient.Settings;

public class Auth0Settings {
    public string? Domain { get; set; }
    public string? ClientId { get; set; }
    public string? Audience { get; set; }
    public string? RedirectUri { get; set; }
    public string LogoutRedirectUri { get; set; } = "https://streaming-app.example/logout-complete";
}
