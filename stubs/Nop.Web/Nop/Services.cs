// Stand-in for nopCommerce's Nop.Services library: the services the TaxJar plugin and this host call, working over
// the in-memory repositories (no fixed answers).
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var values = new List<object>();
            foreach (var value in Enum.GetValues<TEnum>().Where(value => valuesToExclude?.Contains(Convert.ToInt32(value)) != true))
                values.Add(new
                {
                    ID = Convert.ToInt32(value),
                    Name = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
                });

            return new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }

    internal static class ValueConverter
    {
        public static string ToText(object value) => value switch
        {
            null => null,
            string text => text,
            _ when TypeDescriptor.GetConverter(value.GetType()) is { } converter && converter.CanConvertFrom(typeof(string)) &&
                !(value is System.Collections.IEnumerable) => converter.ConvertToInvariantString(value),
            _ => JsonConvert.SerializeObject(value)
        };

        public static T FromText<T>(string text, T defaultValue = default)
        {
            if (text == null)
                return defaultValue;

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            var converter = TypeDescriptor.GetConverter(type);
            if (type != typeof(string) && !(typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) && converter.CanConvertFrom(typeof(string)))
                return (T)converter.ConvertFromInvariantString(text);

            return type == typeof(string) ? (T)(object)text : JsonConvert.DeserializeObject<T>(text);
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<in T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Calls every registered consumer of the event in the current scope</summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // A consumer that throws stops the loop here, and the exception reaches the caller of
            // PublishAsync. nopCommerce catches and logs each consumer's exception and goes on to
            // the next consumer.
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Caching
{
    public abstract class CacheEventConsumer<TEntity> : IConsumer<EntityInsertedEvent<TEntity>>,
        IConsumer<EntityUpdatedEvent<TEntity>>, IConsumer<EntityDeletedEvent<TEntity>> where TEntity : BaseEntity
    {
        protected readonly IStaticCacheManager _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

        protected virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) =>
            _staticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

        public Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings as "type.property" rows of the Setting table</summary>
    public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
    {
        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        /// <summary>
        /// storeId is ignored and no settings cache is used in this stub: every call reads all
        /// Setting rows, and a row's StoreId plays no part. nopCommerce prefers the row for the
        /// given store and falls back to the shared store 0 value.
        /// </summary>
        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var rows = await settingRepository.GetAllAsync();
            foreach (var property in type.GetProperties().Where(property => property.CanWrite))
            {
                var row = rows.FirstOrDefault(setting => setting.Name == GetKey(type, property.Name));
                if (row?.Value == null)
                    continue;
                var read = typeof(ValueConverter).GetMethod(nameof(ValueConverter.FromText))!.MakeGenericMethod(property.PropertyType);
                property.SetValue(settings, read.Invoke(null, [row.Value, null]));
            }

            return settings;
        }

        protected async Task SetSettingAsync(Type type, string propertyName, object value)
        {
            var key = GetKey(type, propertyName);
            var row = settingRepository.Table.FirstOrDefault(setting => setting.Name == key);
            // Collections are stored as JSON in this stub, so a list of a and b becomes ["a","b"];
            // nopCommerce's list converter stores it comma-separated, as a,b.
            var text = ValueConverter.ToText(value) ?? string.Empty;
            if (row == null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = text });
            else
            {
                row.Value = text;
                await settingRepository.UpdateAsync(row);
            }
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite))
                await SetSettingAsync(typeof(T), property.Name, property.GetValue(settings));
            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0,
            bool clearCache = true) where T : ISettings, new()
        {
            var member = (MemberExpression)keySelector.Body;
            // storeId is ignored here as well, so every save writes the one shared row per key.
            await SetSettingAsync(typeof(T), member.Member.Name, keySelector.Compile()(settings));
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await settingRepository.DeleteAsync(setting => setting.Name.StartsWith(prefix));
            await ClearCacheAsync();
        }

        public Task ClearCacheAsync() => staticCacheManager.RemoveByPrefixAsync("Nop.setting.");
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> addressRepository) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Attributes keyed by the entity's type name and id; complex values kept as JSON</summary>
    public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
    {
        private GenericAttribute Find(BaseEntity entity, string key, int storeId) => genericAttributeRepository.Table.FirstOrDefault(attribute =>
            attribute.EntityId == entity.Id && attribute.KeyGroup == entity.GetType().Name && attribute.StoreId == storeId &&
            attribute.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = entity == null ? null : Find(entity, key, storeId);
            return Task.FromResult(string.IsNullOrEmpty(attribute?.Value) ? defaultValue : ValueConverter.FromText(attribute.Value, defaultValue));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var text = ValueConverter.ToText(value);
            var attribute = Find(entity, key, storeId);
            if (attribute != null && string.IsNullOrWhiteSpace(text))
                await genericAttributeRepository.DeleteAsync(attribute);
            else if (attribute != null)
            {
                attribute.Value = text;
                attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                await genericAttributeRepository.UpdateAsync(attribute);
            }
            else if (!string.IsNullOrWhiteSpace(text))
                await genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
        }
    }
}

namespace Nop.Services.Attributes
{
    public interface IAttributeParser<TAttribute, TAttributeValue>
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
    }

    /// <summary>Reads &lt;Attributes&gt;&lt;CheckoutAttribute ID=".."&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;id&lt;/Value&gt;... XML</summary>
    public class CheckoutAttributeParser(IRepository<CheckoutAttribute> attributeRepository, IRepository<CheckoutAttributeValue> valueRepository)
        : IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>
    {
        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseAttributeValues(string attributesXml)
        {
            if (string.IsNullOrEmpty(attributesXml))
                yield break;

            foreach (var element in XDocument.Parse(attributesXml).Root!.Elements(nameof(CheckoutAttribute)))
            {
                var attribute = await attributeRepository.GetByIdAsync((int?)element.Attribute("ID"));
                if (attribute == null)
                    continue;

                var valueIds = element.Elements(nameof(CheckoutAttributeValue)).Select(value => (int?)value.Element("Value")).ToList();
                var values = valueRepository.Table.Where(value => value.AttributeId == attribute.Id && valueIds.Contains(value.Id)).ToList();
                yield return (attribute, values.ToAsyncEnumerable());
            }
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
    }

    public class ProductService(IRepository<Product> productRepository) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

        /// <summary>
        /// attributesXml is ignored in this stub, which always returns the product's own SKU;
        /// nopCommerce returns the SKU of the attribute combination that matches attributesXml when
        /// there is one.
        /// </summary>
        public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
    }

    public class CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerRole> customerRoleRepository) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);

        public Task<CustomerRole> GetCustomerRoleByIdAsync(int customerRoleId) => customerRoleRepository.GetByIdAsync(customerRoleId);

        public Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer) =>
            customerRoleRepository.GetAllAsync(query => query.Where(role => customer.CustomerRoleIds.Contains(role.Id)));
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync();
        Task<Country> GetCountryByAddressAsync(Address address);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public class CountryService(IRepository<Country> countryRepository) : ICountryService
    {
        /// <summary>
        /// Sorted by name only in this stub, with no published filter; nopCommerce sorts by display
        /// order, then name, and leaves out unpublished countries by default.
        /// </summary>
        public Task<IList<Country>> GetAllCountriesAsync() => countryRepository.GetAllAsync(query => query.OrderBy(country => country.Name));

        public Task<Country> GetCountryByAddressAsync(Address address) => countryRepository.GetByIdAsync(address?.CountryId);

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) => Task.FromResult(countryRepository.Table
            .FirstOrDefault(country => country.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId);
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    }

    public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);

        public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId) =>
            stateProvinceRepository.GetAllAsync(query => query.Where(state => state.CountryId == countryId).OrderBy(state => state.Name));

        public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
            Task.FromResult(stateProvinceRepository.Table.FirstOrDefault(state =>
                state.Abbreviation.Equals(abbreviation, StringComparison.OrdinalIgnoreCase) && (countryId == null || state.CountryId == countryId)));
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>English resources in the LocaleStringResource table; a missing key returns the key</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository) : ILocalizationService
    {
        public Task<string> GetResourceAsync(string resourceKey) => Task.FromResult(resourceRepository.Table
            .FirstOrDefault(resource => resource.ResourceName.Equals(resourceKey, StringComparison.OrdinalIgnoreCase))?.ResourceValue ?? resourceKey);

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key);
            // languageId is ignored. An enum value with no resource falls back to its plain name,
            // such as PartiallyRefunded, where nopCommerce splits it into words as Partially
            // Refunded.
            return text == key ? enumValue.ToString() : text;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var (name, value) in resources)
            {
                var resource = resourceRepository.Table.FirstOrDefault(item => item.ResourceName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (resource == null)
                    await resourceRepository.InsertAsync(new LocaleStringResource { ResourceName = name, ResourceValue = value });
                else
                {
                    resource.ResourceValue = value;
                    await resourceRepository.UpdateAsync(resource);
                }
            }
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null) =>
            resourceRepository.DeleteAsync(resource => resource.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger(Microsoft.Extensions.Logging.ILogger<DefaultLogger> logger) : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
        {
            // Errors go only to the ASP.NET Core logger in this stub; nopCommerce saves them as
            // rows of its Log table.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, exception, "{Message} (customer {CustomerId})", message, customer?.Id);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications in TempData until the layout shows them, so they survive a redirect</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        protected void Notify(NotifyType type, string message, bool encode)
        {
            var context = httpContextAccessor.HttpContext;
            if (context == null)
                return;

            var tempData = tempDataDictionaryFactory.GetTempData(context);
            var messages = tempData.TryGetValue(TempDataKey, out var saved) && saved is string json
                ? System.Text.Json.JsonSerializer.Deserialize<List<NotifyData>>(json)
                : [];
            messages.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = System.Text.Json.JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    }

    public class OrderService(IRepository<OrderItem> orderItemRepository) : IOrderService
    {
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId));
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IRepository<Product> productRepository) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            cartRepository.GetAllAsync(query => query.Where(item => item.CustomerId == customer.Id &&
                (shoppingCartType == null || item.ShoppingCartType == shoppingCartType) && (storeId == 0 || item.StoreId == storeId)));

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await productRepository.GetByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
            ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var product = await productRepository.GetByIdAsync(shoppingCartItem.ProductId);
            // includeDiscounts is ignored, and the result is just price times quantity with no
            // discount, so a price of 12.50 with quantity 3 gives 37.50. nopCommerce's subtotal
            // also counts attribute price adjustments, tier prices and product discounts.
            return ((product?.Price ?? 0) * shoppingCartItem.Quantity, 0, [], null);
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(
            IList<ShoppingCartItem> cart, bool useTaxIncluding);
        Task<(decimal discountAmountInclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount,
            SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
    }

    /// <summary>Shipping from the customer's selected option; subtotal discount from the active percentage discounts</summary>
    public class OrderTotalCalculationService(IShoppingCartService shoppingCartService, IGenericAttributeService genericAttributeService,
        IRepository<Customer> customerRepository, IRepository<Discount> discountRepository) : IOrderTotalCalculationService
    {
        public async Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(
            IList<ShoppingCartItem> cart, bool useTaxIncluding)
        {
            // useTaxIncluding is ignored and the tax rate is always 0 here. The total is the
            // selected option's stored rate, or null when none is saved. nopCommerce also applies
            // free-shipping rules, additional shipping charges and shipping tax.
            if (!cart.Any() || !await shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                return (0, 0, []);

            var customer = await customerRepository.GetByIdAsync(cart[0].CustomerId);
            var option = await genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);
            return (option?.Rate, 0, []);
        }

        public async Task<(decimal discountAmountInclTax, List<Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount,
            SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;

            var discounts = discountRepository.Table.Where(discount => discount.IsActive).ToList();
            // includingTax is ignored and all active discounts add up in this stub, capped at the
            // subtotal: 200 with 10% and 15% active gives 50 off, leaving 150. nopCommerce applies
            // its preferred single order-subtotal discount unless discounts are cumulative, and it
            // fills the tax-rate map that this stub leaves empty.
            var discountAmount = Math.Min(subTotal, Math.Round(subTotal * discounts.Sum(discount => discount.DiscountPercentage) / 100, 2));
            return (discountAmount, discounts, subTotal, subTotal - discountAmount, []);
        }
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    public class PaymentService(PaymentSettings paymentSettings) : IPaymentService
    {
        /// <summary>
        /// The fee comes from PaymentSettings.AdditionalFees in this stub: it is 0 for a method
        /// with no entry, and a null name is looked up as an empty string. nopCommerce asks the
        /// payment plugin itself through its GetAdditionalHandlingFeeAsync.
        /// </summary>
        public Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName) =>
            Task.FromResult(paymentSettings.AdditionalFees.GetValueOrDefault(paymentMethodSystemName ?? string.Empty));
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>What plugin.json describes, plus where the host found the plugin</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        [Newtonsoft.Json.JsonIgnore] public Type PluginType { get; set; }
        [Newtonsoft.Json.JsonIgnore] public System.Reflection.Assembly ReferencedAssembly { get; set; }

        public IPlugin Instance(IServiceProvider serviceProvider)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
            plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    /// <summary>The plugins the host loaded, and which of them are installed (setting rows "installedplugin.[system name]" = version)</summary>
    public class PluginService(IServiceProvider serviceProvider, IRepository<Setting> settingRepository, NopDataStore dataStore)
    {
        public static List<PluginDescriptor> Descriptors { get; } = [];

        private static string Key(PluginDescriptor descriptor) => "installedplugin." + descriptor.SystemName.ToLowerInvariant();

        public string GetInstalledVersion(PluginDescriptor descriptor) =>
            settingRepository.Table.FirstOrDefault(setting => setting.Name == Key(descriptor))?.Value;

        public IEnumerable<(PluginDescriptor Descriptor, IPlugin Plugin)> GetInstalledPlugins() => Descriptors
            .Where(descriptor => GetInstalledVersion(descriptor) != null)
            .Select(descriptor => (descriptor, descriptor.Instance(serviceProvider)));

        protected async Task SetInstalledVersionAsync(PluginDescriptor descriptor, string version)
        {
            await settingRepository.DeleteAsync(setting => setting.Name == Key(descriptor));
            if (version != null)
                await settingRepository.InsertAsync(new Setting { Name = Key(descriptor), Value = version });
        }

        /// <summary>Runs the plugin's schema migrations, then its InstallAsync</summary>
        public async Task InstallAsync(PluginDescriptor descriptor)
        {
            dataStore.ApplyMigrations(descriptor.ReferencedAssembly, true);
            await descriptor.Instance(serviceProvider).InstallAsync();
            await SetInstalledVersionAsync(descriptor, descriptor.Version);
        }

        public async Task UninstallAsync(PluginDescriptor descriptor)
        {
            await descriptor.Instance(serviceProvider).UninstallAsync();
            dataStore.ApplyMigrations(descriptor.ReferencedAssembly, false);
            await SetInstalledVersionAsync(descriptor, null);
        }

        /// <summary>Calls UpdateAsync on every installed plugin whose version is older than its plugin.json</summary>
        public async Task UpdatePluginsAsync()
        {
            foreach (var descriptor in Descriptors)
            {
                var installed = GetInstalledVersion(descriptor);
                if (installed == null || !Version.TryParse(installed, out var current) || current >= Version.Parse(descriptor.Version))
                    continue;

                await descriptor.Instance(serviceProvider).UpdateAsync(installed, descriptor.Version);
                await SetInstalledVersionAsync(descriptor, descriptor.Version);
            }
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_TAX_SETTINGS = "Configuration.ManageTaxSettings";
        }

        public static class Security
        {
            public const string ACCESS_ADMIN_PANEL = "Security.AccessAdminPanel";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Administrators hold every permission; nobody else holds any</summary>
    public class PermissionService(IWorkContext workContext, Customers.ICustomerService customerService) : IPermissionService
    {
        public async Task<bool> AuthorizeAsync(string permissionSystemName)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            return customer != null && (await customerService.GetCustomerRolesAsync(customer))
                .Any(role => role.SystemName == NopCustomerDefaults.AdministratorsRoleName);
        }
    }
}

namespace Nop.Services.Tax
{
    public class TaxRateRequest
    {
        public Customer Customer { get; set; }
        public Product Product { get; set; }
        public Address Address { get; set; }
        public int TaxCategoryId { get; set; }
        public decimal Price { get; set; }
        public int CurrentStoreId { get; set; }
    }

    public class TaxRateResult
    {
        public decimal TaxRate { get; set; }
        public IList<string> Errors { get; set; } = [];
        public bool Success => !Errors.Any();
    }

    public class TaxTotalRequest
    {
        public IList<ShoppingCartItem> ShoppingCart { get; set; }
        public Customer Customer { get; set; }
        public int StoreId { get; set; }
        public bool UsePaymentMethodAdditionalFee { get; set; }
    }

    public class TaxTotalResult
    {
        public decimal TaxTotal { get; set; }
        public SortedDictionary<decimal, decimal> TaxRates { get; set; } = [];
        public IList<string> Errors { get; set; } = [];
        public bool Success => !Errors.Any();
    }

    public interface ITaxProvider : IPlugin
    {
        Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest);
        Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest);
    }

    public interface ITaxPluginManager
    {
        Task<IList<ITaxProvider>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
        Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0);
        Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    /// <summary>Installed tax providers; the active one is TaxSettings.ActiveTaxProviderSystemName</summary>
    public class TaxPluginManager(PluginService pluginService, ISettingService settingService) : ITaxPluginManager
    {
        public Task<IList<ITaxProvider>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
            Task.FromResult<IList<ITaxProvider>>(pluginService.GetInstalledPlugins().Select(plugin => plugin.Plugin).OfType<ITaxProvider>().ToList());

        public async Task<ITaxProvider> LoadPrimaryPluginAsync(Customer customer = null, int storeId = 0)
        {
            // customer and storeId are ignored, and when the setting names no installed provider
            // the result is null. nopCommerce filters by customer and store, and falls back to the
            // first provider it loads.
            var active = (await settingService.LoadSettingAsync<TaxSettings>()).ActiveTaxProviderSystemName;
            return (await LoadAllPluginsAsync()).FirstOrDefault(plugin => plugin.PluginDescriptor.SystemName == active);
        }

        public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
            (await LoadPrimaryPluginAsync())?.PluginDescriptor.SystemName == systemName;
    }

    public interface ITaxCategoryService
    {
        Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
        Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
        Task InsertTaxCategoryAsync(TaxCategory taxCategory);
        Task UpdateTaxCategoryAsync(TaxCategory taxCategory);
        Task DeleteTaxCategoryAsync(TaxCategory taxCategory);
    }

    public class TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository) : ITaxCategoryService
    {
        public Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
            taxCategoryRepository.GetAllAsync(query => query.OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id));

        public Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => taxCategoryRepository.GetByIdAsync(taxCategoryId);
        public Task InsertTaxCategoryAsync(TaxCategory taxCategory) => taxCategoryRepository.InsertAsync(taxCategory);
        public Task UpdateTaxCategoryAsync(TaxCategory taxCategory) => taxCategoryRepository.UpdateAsync(taxCategory);
        public Task DeleteTaxCategoryAsync(TaxCategory taxCategory) => taxCategoryRepository.DeleteAsync(taxCategory);
    }
}
