using Nop.Core.Caching;

namespace MelveVo.Plugin.Tax.TaxJar;

public class TaxJarDefaults
{
    public static string SystemName => "";

    public static string ApiUrl => "";

    public static string SandboxApiUrl => "";

    public static string ApiVersionHeader => "";

    public static string ApiVersion => "";

    public static string UserAgent => $"{""}{""}{""}{100}";

    public static int RequestTimeout => 15;

    public static string PickupAddressSource => "";

    public static string ShippingAddressSource => "";

    public static string BillingAddressSource => "";

    public static string ExemptProductTaxCode => "";

    public static string NonExemptType => "";

    public static string DefaultExemptType => "";

    public static string ConfigurationRouteName => "";

    public static string TaxCategoriesRouteName => "";

    public static string ProductTaxCodeAttribute => "";

    public static string CategoryDescriptionAttribute => "";

    public static string CategoryImportedAttribute => "";

    public static string ExemptionTypeAttribute => "";

    public static string OrderTransactionIdAttribute => "";

    public static string OrderRefundIdsAttribute => "";

    public static CacheKey TaxRateByAddressCacheKey => new("");

    public static CacheKey TaxRateCacheKey => new("");

    public static string TaxRateCacheKeyByCustomerPrefix => "";

    public static CacheKey TaxTotalCacheKey => new("");

    public static CacheKey NexusRegionsCacheKey => new("");

    public static CacheKey CategoriesCacheKey => new("");

    public static string AccountCacheKeyPrefix => "";

    public static int AccountCacheTime => 1440;

    public static int FailedAccountCacheTime => 5;

    public static string HideLicenseBlock => "";

    public static string HideGeneralBlock => "";

    public static string HideLogBlock => "";

    public static string HideTestTaxBlock => "";

    public static string[] ExemptionTypes { get; } = new[] { "", "", "", "", "" };

    public static char[] CodeSeparators { get; } = new[] { ',', ';', ' ', '\t', '\r', '\n' };
}
