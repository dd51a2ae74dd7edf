// Stand-in for Volo.Abp.MultiTenancy, .Users, .Security, .Timing, .Guids, .Json and .Caching.
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Guid?> CurrentId = new();

        public Guid? Id => CurrentId.Value;

        /// <summary>
        /// The name argument is ignored here, while ABP's CurrentTenant also keeps and restores the
        /// tenant name.
        /// </summary>
        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = CurrentId.Value;
            CurrentId.Value = id;
            return new DisposeAction(() => CurrentId.Value = previous);
        }
    }
}

namespace Volo.Abp.Security.Claims
{
    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    public class HttpContextCurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal> Changed = new();

        public ClaimsPrincipal Principal => Changed.Value ?? httpContextAccessor.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var previous = Changed.Value;
            Changed.Value = principal;
            return new DisposeAction(() => Changed.Value = previous);
        }
    }
}

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public static Guid? FindUserId(this ClaimsPrincipal principal) => principal?.Identity.FindUserId();

        public static Guid? FindUserId(this IIdentity identity)
        {
            var value = (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return Guid.TryParse(value, out var id) ? id : null;
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        string UserName { get; }
        string Name { get; }
        Guid? TenantId { get; }
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        public Guid? Id => System.Security.Principal.AbpClaimsIdentityExtensions.FindUserId(principalAccessor.Principal);
        public string UserName => principalAccessor.Principal?.FindFirst(ClaimTypes.Name)?.Value;
        public string Name => principalAccessor.Principal?.FindFirst(ClaimTypes.GivenName)?.Value;
        /// <summary>
        /// This is always null in the stub, whereas ABP reads the tenant id from the principal's
        /// claims.
        /// </summary>
        public Guid? TenantId => null;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
        {
            return currentUser.Id ?? throw new AbpException("The current user is not signed in.");
        }
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// ABP's default generator creates sequential GUIDs, while this stub returns random ones
        /// from Guid.NewGuid.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object obj, bool camelCase = true, bool indented = false);
        T Deserialize<T>(string jsonString, bool camelCase = true);
    }

    public class SystemTextJsonSerializer : IJsonSerializer, ISingletonDependency
    {
        public string Serialize(object obj, bool camelCase = true, bool indented = false)
        {
            return JsonSerializer.Serialize(obj, new JsonSerializerOptions
            {
                PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
                WriteIndented = indented
            });
        }

        public T Deserialize<T>(string jsonString, bool camelCase = true)
        {
            return JsonSerializer.Deserialize<T>(jsonString, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetAsync(string key);
        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null);
    }

    public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private static string Normalize(string key) => $"c:{typeof(TCacheItem).FullName},k:{key}";

        public async Task<TCacheItem> GetAsync(string key)
        {
            var bytes = await cache.GetAsync(Normalize(key));
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options = null)
        {
            // Without options the entry never expires here, whereas ABP falls back to its global
            // cache entry options, which use a 20-minute sliding expiration by default.
            return cache.SetAsync(Normalize(key), JsonSerializer.SerializeToUtf8Bytes(value), options ?? new DistributedCacheEntryOptions());
        }
    }
}
