/*
 * Holds the fixed names, route names, attribute keys, cache keys and numeric limits of the TaxJar
 * tax plugin as static properties. Most are expression-bodied, so every read builds a new value,
 * such as a new CacheKey instance. ExemptionTypes and CodeSeparators are initialized once and
 * return the same array on every read. The cache keys use numbered placeholders that are filled in
 * the order given in the comment above each key.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.TaxJar;

public class TaxJarDefaults
{
    /// <summary>
    /// SystemName differs from PluginName and is the value prefixed to licence warnings by the
    /// event consumer.
    /// </summary>
    public static string SystemName => "MelveVo.Tax.TaxJar";

    public static string PluginName => "Tax.TaxJar";

    public static string PluginTabId => "taxjar";

    public static string LicenseServerUrl => "https://license.melvevo.com/licence/";

    public static string ApiUrl => "https://api.taxjar.com/v2/";

    public static string SandboxApiUrl => "https://api.sandbox.taxjar.com/v2/";

    public static string ApiVersionHeader => "x-api-version";

    public static string ApiVersion => "2022-01-24";

    /// <summary>
    /// The interpolation only joins literals, so the value is always "nopCommerce-4.80-TaxJar-100".
    /// </summary>
    public static string UserAgent => $"{"nopCommerce-"}{"4.80"}{"-TaxJar-"}{100}";

    public static int RequestTimeout => 15;

    public static string PickupAddressSource => "pickup point";

    public static string ShippingAddressSource => "shipping address";

    public static string BillingAddressSource => "billing address";

    public static string ExemptProductTaxCode => "99999";

    public static string NonExemptType => "non_exempt";

    public static string DefaultExemptType => "other";

    public static string ConfigurationRouteName => "Plugin.Tax.TaxJar.Configure";

    public static string TaxCategoriesRouteName => "Plugin.Tax.TaxJar.Tax.Categories";

    public static string ProductTaxCodeAttribute => "TaxJarProductTaxCode";

    public static string CategoryDescriptionAttribute => "TaxJarCategoryDescription";

    public static string CategoryImportedAttribute => "TaxJarCategoryImported";

    public static string ExemptionTypeAttribute => "ZENDATRATaxJarExemptionType";

    public static string OrderTransactionIdAttribute => "TaxJarOrderTransactionId";

    public static string OrderRefundIdsAttribute => "TaxJarOrderRefundIds";

    //{0} : country ID, {1} : state ID, {2} : ZIP, {3} : city, {4} : street
    public static CacheKey TaxRateByAddressCacheKey => new("Nop.taxjar.addressrate.{0}-{1}-{2}-{3}-{4}");

    //{0} : customer ID, {1} : tax category ID, {2} : street, {3} : city, {4} : state ID, {5} : country ID, {6} : ZIP
    public static CacheKey TaxRateCacheKey => new("Nop.taxjar.taxrate.{0}-{1}-{2}-{3}-{4}-{5}-{6}", TaxRateCacheKeyByCustomerPrefix);

    //{0} : customer ID
    public static string TaxRateCacheKeyByCustomerPrefix => "Nop.taxjar.taxrate.{0}-";

    //{0} : customer ID, {1} : request hash
    public static CacheKey TaxTotalCacheKey => new("Nop.taxjar.taxtotal.{0}-{1}");

    //{0} : use sandbox
    public static CacheKey NexusRegionsCacheKey => new("Nop.taxjar.account.nexusregions.{0}", AccountCacheKeyPrefix);

    //{0} : use sandbox
    public static CacheKey CategoriesCacheKey => new("Nop.taxjar.account.categories.{0}", AccountCacheKeyPrefix);

    /// <summary>
    /// Passed as the prefix of NexusRegionsCacheKey and CategoriesCacheKey, so clearing by this
    /// prefix removes both account caches for sandbox and live settings alike.
    /// </summary>
    public static string AccountCacheKeyPrefix => "Nop.taxjar.account.";

    public static int AccountCacheTime => 1440;

    public static int FailedAccountCacheTime => 5;

    //licence state; {0} : store URL
    public static CacheKey LicenseCacheKey => new("Nop.taxjar.license.{0}");

    /// <summary>
    /// These four keys differ only by their suffix, one per page block.
    /// </summary>
    public static string HideLicenseBlock => "TaxJarPage.HideLicenseBlock";

    public static string HideGeneralBlock => "TaxJarPage.HideGeneralBlock";

    public static string HideLogBlock => "TaxJarPage.HideLogBlock";

    public static string HideTestTaxBlock => "TaxJarPage.HideTestTaxBlock";

    /// <summary>
    /// The list contains DefaultExemptType and NonExemptType. Because one shared array is returned,
    /// changing an element changes it for every reader.
    /// </summary>
    public static string[] ExemptionTypes { get; } = new[] { "wholesale", "government", "marketplace", "other", "non_exempt" };

    /// <summary>
    /// Covers comma, semicolon, space, tab, carriage return and line feed, so a list like "A1,B2;
    /// C3" splits into three codes once empty entries are dropped.
    /// </summary>
    public static char[] CodeSeparators { get; } = new[] { ',', ';', ' ', '\t', '\r', '\n' };
}
