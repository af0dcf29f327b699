/*
 * Holds the scheme name, JWT issuer and audience, and claim type names used by publishing API
 * authentication.
 */
namespace Optimizely.Cms.Cmp.Publishing.Security;

internal static class SecurityDefaults
{
    public const string AuthenticationScheme = "orchestrate-scheme";
    public const string OauthJwtIssuer = "opti-content-api";
    public const string OauthJwtAudience = "opti-content-api";
    public const string NameClaimType = "name";
    public const string RoleClaimType = "role";

}
