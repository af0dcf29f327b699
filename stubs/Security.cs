// Stand-in for the host CMS's access rights, user sync, policies and identity settings, and for
// its token service's signing key. It is not the CMS itself; see README.md.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Optimizely.Cms.Preview1;
using Optimizely.Cms.Preview1.Security;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }

    public interface IContentAccessEvaluator
    {
        bool HasAccess(IContent content, IPrincipal principal, AccessLevel access);
    }

    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; }
    }

    public interface ISynchronizingUserService
    {
        Task SynchronizeAsync(ClaimsIdentity identity);
    }

    /// <summary>
    /// Access entries per content item. Content with no entries is open to all; otherwise the
    /// principal's name or one of its roles must hold the level.
    /// </summary>
    public class ContentAccess(IHttpContextAccessor httpContextAccessor) : IContentAccessEvaluator, IContentSecurityEvents, IPrincipalAccessor
    {
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, AccessLevel>> _entries = new();

        public event EventHandler<ContentSecurityEventArg>? ContentSecuritySaved;

        public IPrincipal Principal => httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal();

        /// <summary>The editor's save of one access entry.</summary>
        public void Save(ContentReference contentLink, string userOrRole, AccessLevel access)
        {
            _entries.GetOrAdd(contentLink.ID, _ => new())[userOrRole] = access;
            ContentSecuritySaved?.Invoke(this, new ContentSecurityEventArg(contentLink));
        }

        public bool HasAccess(IContent content, IPrincipal principal, AccessLevel access) =>
            !_entries.TryGetValue(content.ContentLink.ID, out var entries)
            || entries.Any(e => (e.Value & access) == access && (e.Key == principal.Identity?.Name || principal.IsInRole(e.Key)));
    }

    /// <summary>Keeps the synchronized users with their roles, and logs each.</summary>
    public class SynchronizingUserService(ILogger<SynchronizingUserService> log) : ISynchronizingUserService
    {
        public ConcurrentDictionary<string, string[]> Users { get; } = new();

        public Task SynchronizeAsync(ClaimsIdentity identity)
        {
            var roles = identity.FindAll(identity.RoleClaimType).Select(c => c.Value).ToArray();
            Users[identity.Name ?? ""] = roles;
            log.LogInformation("Synchronized user {User} with roles {Roles}", identity.Name, string.Join(", ", roles));
            return Task.CompletedTask;
        }
    }
}

namespace EPiServer.Authorization
{
    public class CmsPolicyOptions
    {
        public List<string> PreviewRoles { get; } = [];
        public List<string> EditRoles { get; } = [];
    }
}

namespace EPiServer.OptimizelyIdentity
{
    public class OptimizelyIdentityOptions
    {
        public string InstanceId { get; set; } = "";
    }
}

namespace Optimizely.Cms.Preview1
{
    public class OauthClient
    {
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
    }

    public class CmsServiceOptions
    {
        public List<OauthClient> OauthClients { get; } = [];
    }
}

namespace Optimizely.Cms.Preview1.Security
{
    public interface ISigningCredentialsProvider
    {
        IEnumerable<SigningCredentials> GetSigningCredentials();
    }

    /// <summary>A signing key made at start-up, that the token service signs with.</summary>
    internal class SigningCredentialsProvider : ISigningCredentialsProvider
    {
        private readonly SigningCredentials _credentials = new(new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32)), SecurityAlgorithms.HmacSha256);

        public IEnumerable<SigningCredentials> GetSigningCredentials() => [_credentials];
    }
}

namespace Optimizely.Cms.DependencyInjection
{
    public static class CmsServicePreview1ServiceCollectionExtensions
    {
        /// <summary>The OAuth clients from the "Optimizely:CmsService" settings, and the signing key.</summary>
        public static IServiceCollection AddOptimizelyCmsServicePreview1(this IServiceCollection services)
        {
            services.AddOptions<CmsServiceOptions>().BindConfiguration("Optimizely:CmsService");
            return services.AddSingleton<ISigningCredentialsProvider, SigningCredentialsProvider>();
        }
    }
}
