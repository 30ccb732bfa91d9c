// Stand-in for nopCommerce's Nop.Core library (not served by any registry): only the members the TaxJar plugin
// and this host call, written from their call sites.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var length = maxLength - (postfix?.Length ?? 0);
            // A postfix longer than maxLength gives a negative length, and this stub clamps it to
            // 0. For example, maxLength 2 with postfix "..." returns just "...". nopCommerce
            // slices with that negative length and throws.
            return str[..Math.Max(length, 0)] + postfix;
        }
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
        public const string TextPlain = "text/plain";
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize)
        {
            TotalCount = source.Count;
            AddRange(source.Skip(pageIndex * Math.Max(pageSize, 1)).Take(pageSize));
        }

        public int TotalCount { get; }
    }
}

namespace System.Linq
{
    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; } = [];
        /// <summary>
        /// The default is fixed at 60 minutes here. nopCommerce's CacheKey takes its default from
        /// the app's cache configuration.
        /// </summary>
        public int CacheTime { get; set; } = 60;

        public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
            var cacheKey = new CacheKey(string.Format(CultureInfo.InvariantCulture, Key, parameters),
                Prefixes.Select(prefix => string.Format(CultureInfo.InvariantCulture, prefix, parameters)).ToArray()) { CacheTime = CacheTime };
            return cacheKey;
        }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
        Task ClearAsync();
    }

    /// <summary>In-memory cache: keys formatted with entity ids, removal by prefix, cache time in minutes</summary>
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new();

        /// <summary>
        /// Lists of ids or entities pass through unchanged here, while nopCommerce turns them into
        /// one hash of their ids. Single entities become their Id and decimals become invariant
        /// text, as in nopCommerce.
        /// </summary>
        private static object CreateCacheKeyParameters(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal number => number.ToString(CultureInfo.InvariantCulture),
            _ => parameter
        };

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow)
                return (T)item.Value;

            var result = await acquire();
            if (result != null)
                await SetAsync(key, result);
            return result;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) => GetAsync(key, () => defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data != null && key.CacheTime > 0)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            var formatted = string.Format(CultureInfo.InvariantCulture, prefix, prefixParameters.Select(CreateCacheKeyParameters).ToArray());
            foreach (var key in _items.Keys.Where(key => key.StartsWith(formatted, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task ClearAsync()
        {
            _items.Clear();
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings;
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class HttpRequestExtensions
    {
        public static async Task<(bool keyExists, StringValues formValue)> TryGetFormValueAsync(this HttpRequest request, string formKey)
        {
            if (!request.HasFormContentType)
                return (false, default);

            var form = await request.ReadFormAsync();
            var exists = form.TryGetValue(formKey, out var value);
            return (exists, value);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopFileProvider
    {
        string MapPath(string path);
    }

    /// <summary>Maps "~/..." or "/..." paths under the host's content root</summary>
    public class NopFileProvider(string root) : INopFileProvider
    {
        public string MapPath(string path) =>
            Path.Combine(root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine
    {
        private readonly AsyncLocal<IServiceProvider> _scope = new();

        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Scope of work outside a request (start-up, tests)</summary>
        public IServiceProvider CurrentScope { get => _scope.Value; set => _scope.Value = value; }

        /// <summary>Resolves from the current request's scope where there is one, as nopCommerce does</summary>
        public T Resolve<T>() where T : class
        {
            var scoped = CurrentScope ?? ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (scoped ?? ServiceProvider).GetRequiredService<T>();
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }
}
