/*
 * Issues and checks short-lived tokens that bind a preview request to one content item. A token is
 * the content reference's string form, protected with ASP.NET Core data protection and given a
 * lifetime from the configured preview timeout. Validation unprotects the token and rejects it
 * when it is expired or cannot be decrypted. It then requires the decoded reference to match the
 * requested one. Each failure is logged as a warning and returns false rather than throwing.
 */
using EPiServer.Core;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Optimizely.Cms.Cmp.Publishing.Preview.Internal;

public class PreviewAccessTokenProvider
{
    private readonly Lazy<ITimeLimitedDataProtector> _dataProtector;
    private readonly ILogger<PreviewAccessTokenProvider> _log;
    private readonly IOptions<ContentMarketingPlatformOptions> _options;
    public const string CmpPreviewRole = "ContentMarketingPlatformPreviewTokens";
    public const string ClaimIssuer = "LOCAL AUTHORITY";
    public const string QueryStringName = "cmp_preview";
    public PreviewAccessTokenProvider(IDataProtectionProvider dataProtectionProvider
        , ILogger<PreviewAccessTokenProvider> log
        , IOptions<ContentMarketingPlatformOptions> options)
    {
        // The protector is created lazily on first use. Its purpose strings, the type name and
        // "v1", isolate these tokens, so changing either makes earlier tokens fail to unprotect.
        _dataProtector = new Lazy<ITimeLimitedDataProtector>(() => dataProtectionProvider.CreateProtector(typeof(PreviewAccessTokenProvider).FullName!, "v1").ToTimeLimitedDataProtector());
        _log = log;
        _options = options;
    }

    public string GetPreviewToken(ContentReference contentReference)
    {
        return _dataProtector.Value.Protect(contentReference.ToString(), _options.Value.PreviewTokenTimeout);
    }

    public bool IsValidPreviewToken(ContentReference contentReference, string token)
    {
        string unprotected;
        try
        {
            // The time-limited protector also throws CryptographicException for tampered,
            // foreign-key or expired payloads, so those cases reach the catch below.
            unprotected = _dataProtector.Value.Unprotect(token, out var expiry);

            if (expiry < DateTime.UtcNow)
            {
                _log.LogWarning("Preview token for '{TokenValue}' from CMP have expired", unprotected);
                return false;
            }
        }
        catch (System.Security.Cryptography.CryptographicException cex)
        {
            _log.LogWarning(cex, "Failed to decrypt preview token from CMP");
            return false;
        }



        // Passing true ignores the version part, so a token issued for 12_5 also validates for 12
        // or 12_6. An unparsable payload falls through to false.
        if (ContentReference.TryParse(unprotected, out var unprotectedContent) && unprotectedContent.Equals(contentReference, true))
        {
            return true;
        }

        _log.LogWarning("Preview token from CMP for '{TokenValue}' is not valid for content '{ContentReference}'", unprotected, contentReference);
        return false;
    }
}
