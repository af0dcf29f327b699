/*
 * Holds one request's authentication result and user as HTTP features and keeps the two in step.
 * Setting the result also sets the user to the result's principal. Setting the user directly
 * clears the result, because the result no longer describes that user.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features.Authentication;
using System.Security.Claims;


namespace Optimizely.Cms.Cmp.Publishing.Preview.Internal;

/// Features provider implementing all authentication related features for HTTP. 
internal class PreviewAuthenticationFeatures :
    IAuthenticateResultFeature,
    IHttpAuthenticationFeature
{
    ClaimsPrincipal? _user;
    AuthenticateResult? _result;

    public PreviewAuthenticationFeatures(AuthenticateResult result)
    {
        AuthenticateResult = result;
    }

    public AuthenticateResult? AuthenticateResult
    {
        get => _result;

        set
        {
            _result = value;
            _user = _result?.Principal;
        }
    }

    public ClaimsPrincipal? User
    {
        get => _user;

        set
        {
            _user = value;
            _result = null;
        }
    }
}
