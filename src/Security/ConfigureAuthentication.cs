/*
 * Sets the JWT bearer validation rules for this package's authentication scheme after other
 * configuration has run. For that scheme it first requires at least one configured OAuth client.
 * It then replaces the token validation parameters so tokens must be signed by one of the
 * provider's keys and carry the expected issuer, audience and an unexpired lifetime. Name and role
 * claims are read from the package's claim types, and other schemes are left untouched.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Optimizely.Cms.Preview1;
using Optimizely.Cms.Preview1.Security;

namespace Optimizely.Cms.Cmp.Publishing.Security;
internal class ConfigureAuthentication : IPostConfigureOptions<JwtBearerOptions>
{
    private readonly CmsServiceOptions _serviceOptions;
    private readonly ISigningCredentialsProvider _signingCredentialsProvider;

    public ConfigureAuthentication(IOptions<CmsServiceOptions> serviceOptions, ISigningCredentialsProvider signingCredentialsProvider)
    {
        _serviceOptions = serviceOptions.Value;
        _signingCredentialsProvider = signingCredentialsProvider;
    }

    public void PostConfigure(string name, JwtBearerOptions options)
    {
        // The scheme name is compared case-insensitively, so a name that differs only in case
        // still gets these rules.
        if (!string.Equals(name, SecurityDefaults.AuthenticationScheme, StringComparison.OrdinalIgnoreCase))
        {
            // Not our authentication scheme
            return;
        }
        // Throwing here makes the scheme unusable until an OAuth client is configured.
        if (!_serviceOptions.OauthClients.Any())
        {
            throw new InvalidOperationException("At least one OAuth client must be configured in CmsServiceOptions.");
        }

        // The whole parameters object is replaced, so any validation values set earlier for this
        // scheme are discarded.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            IssuerSigningKeys = _signingCredentialsProvider.GetSigningCredentials().Select(cred => cred.Key),
            RequireSignedTokens = true,
            ValidateAudience = true,
            ValidateIssuer = true,
            ValidateIssuerSigningKey = true,
            ValidateLifetime = true,
            ValidAudience = SecurityDefaults.OauthJwtAudience,
            ValidIssuer = SecurityDefaults.OauthJwtIssuer,
            NameClaimType = SecurityDefaults.NameClaimType,
            RoleClaimType = SecurityDefaults.RoleClaimType
        };
    }
}
