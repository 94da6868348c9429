/*
 * Holds the Google OAuth client settings: client credentials, requested scopes and each endpoint
 * address. Every setting has a default except the client ID and secret.
 */
namespace PellaFen.GoogleDrive.Authentication;

public sealed class GoogleOAuthOptions
{
    public const string SectionName = "GoogleDrive:OAuth";

    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    /// <summary>
    /// The default scopes ask for OpenID identity, email and profile, plus full Drive access.
    /// </summary>
    public string[] Scopes { get; set; } = ["openid", "email", "profile", "https://www.googleapis.com/auth/drive"];
    /// <summary>
    /// Google's addresses; each can be pointed elsewhere in this section.
    /// </summary>
    public string AuthorizationEndpoint { get; set; } = "https://accounts.google.com/o/oauth2/v2/auth";
    public string TokenEndpoint { get; set; } = "https://oauth2.googleapis.com/token";
    public string RevokeEndpoint { get; set; } = "https://oauth2.googleapis.com/revoke";
    public string UserInfoEndpoint { get; set; } = "https://openidconnect.googleapis.com/v1/userinfo";
    public string DriveBaseUri { get; set; } = "https://www.googleapis.com/drive/v3/";
    /// <summary>
    /// Only the client ID and secret decide this; the endpoints and scopes are not checked.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}
