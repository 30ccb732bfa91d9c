/*
 * Keeps the plugin's English locale resources in one dictionary and writes them through the host's
 * localization service on install and update. Uninstall deletes by key prefix rather than by the
 * listed keys, so the prefix list and the dictionary have to agree: every key below starts with
 * one of the five prefixes, which lets uninstall reach all of them. The class is static and
 * resolves the localization service from the engine on each call, so it needs no instance or
 * constructor injection. The methods share no state besides the two read-only collections.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Tax.TaxJar;

/// <summary>
/// Represents the locale resources of the plugin (English)
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// Shared by the enum keys and the uninstall prefix list so both use the same text. The host
    /// builds an enum resource key as Enums., the enum's full type name, a dot and the member name,
    /// for example Enums.MelveVo.Plugin.Tax.TaxJar.Domain.TaxRequestType.CartTax. The part after
    /// Enums. is the namespace of the Domain enums, so moving those enums to another namespace
    /// would leave their labels unresolved until this prefix changes with them.
    /// </summary>
    private const string ENUMS_PREFIX = "Enums.MelveVo.Plugin.Tax.TaxJar.Domain.";

    /// <summary>
    /// Key prefixes of the resources of the plugin
    /// </summary>
    private static readonly string[] _prefixes =
    [
        "ZENDATRA.TaxJar.",
        "Admin.MelveVo.Plugin.Tax.TaxJar.",
        "Plugins.Tax.TaxJar.",
        "MelveVo.TaxJar.",
        ENUMS_PREFIX
    ];

    /// <summary>
    /// Maps each resource key to its English text. The entries use indexer assignment, so a
    /// repeated key would not throw but would silently keep only its last value. Placeholders such
    /// as {0} to {3} are filled where the message is formatted, so their count and order must match
    /// the arguments passed there; a few values hold HTML links as markup. The enum section has one
    /// entry for every member of the three Domain enums, Unknown included, so a new enum member
    /// needs a new entry here to get a label.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        //configuration fields
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ApiToken"] = "API token",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.UseSandbox"] = "Use sandbox",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.EnableLogging"] = "Log TaxJar requests",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.NexusRegions"] = "Nexus regions",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxCalculationOnly"] = "Tax calculation only (do not report orders)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TransactionSyncEvent"] = "Report orders to TaxJar on",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxOriginAddressType"] = "Tax origin address",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.SkipNonNexusRegions"] = "Skip regions without nexus",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.GetTaxRateByAddressOnly"] = "Get tax rates by address only",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxRateByAddressCacheTime"] = "Tax rate cache time (minutes, 0 - no cache)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.GetTaxTotalAfterShippingMethodOnly"] = "Calculate the tax total after the shipping method is selected only",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxTotalCacheTime"] = "Tax total cache time (minutes, 0 - no cache)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.PaymentFeeTaxCode"] = "Payment fee product tax code",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.AllowCountryCodes"] = "Calculate tax for countries (e.g. US, CA; empty - all)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.AllowStateProvinceCodes"] = "Calculate tax for states or provinces (e.g. AZ, FL; empty - all)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.DenyStateProvinceCodes"] = "Exempt states or provinces (e.g. AZ, FL)",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ProductTaxCode"] = "TaxJar product tax code",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ExemptionType"] = "TaxJar exemption type",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ExemptionType.NotSet"] = "Not set",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Settings.showDebugInfo"] = "Write the debug log file",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Settings.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Settings.StoreUrl"] = "Store URL",

        //request log
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.RequestType"] = "Request type",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.StatusCode"] = "Status code",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.Url"] = "URL",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.RequestMessage"] = "Request",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.ResponseMessage"] = "Response",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.Customer"] = "Customer",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.CreatedDate"] = "Created on",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.RequestType"] = "Request type",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.CreatedFrom"] = "Created from",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.CreatedTo"] = "Created to",

        //configuration page
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Configure.Title"] = "TaxJar tax provider",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Configure.NotActive"] = "The plugin is not the primary tax provider: mark it as primary on the plugin list to calculate tax with TaxJar.",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Block.License"] = "Licence",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Block.General"] = "Settings",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Block.TestTax"] = "Test tax calculation",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Block.Log"] = "Request log",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.License.Status"] = "Licence status",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.License.TrialPeriodEnd"] = "Trial period ends",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.License.ExtendTrial"] = "Extend the trial period",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.TestAddress.Address1"] = "Address",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.TestAddress.City"] = "City",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.TestAddress.ZipPostalCode"] = "ZIP / postal code",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.TestAddress.Country"] = "Country",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.TestAddress.StateProvince"] = "State / province",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.LogFile.Title"] = "Debug log file",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.LogFile.Download"] = "Download",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.LogFile.Clear"] = "Clear",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.Save"] = "Save",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.CheckCredentials"] = "Check credentials",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.TestTax"] = "Calculate test tax",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.Search"] = "Search",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.Add"] = "Add",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Button.Delete"] = "Delete",

        //tax categories page
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.Title"] = "Tax categories",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.Name"] = "Name",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.DisplayOrder"] = "Display order",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.Description"] = "TaxJar category",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.Import"] = "Import TaxJar categories",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.DeleteImported"] = "Delete imported unused categories",
        ["Admin.MelveVo.Plugin.Tax.TaxJar.Category.DeleteConfirm"] = "Delete this tax category?",

        //validation
        ["MelveVo.TaxJar.Fields.ApiToken.Required"] = "The API token is required.",
        ["MelveVo.TaxJar.Fields.TaxTotalCacheTime.Error"] = "The tax total cache time must be 0 or more.",
        ["MelveVo.TaxJar.Fields.TaxRateByAddressCacheTime.Error"] = "The tax rate cache time must be 0 or more.",

        //configuration page messages
        ["ZENDATRA.TaxJar.Common.All"] = "All",
        ["ZENDATRA.TaxJar.Common.Error"] = "Error",
        ["ZENDATRA.TaxJar.Common.SettingsSaved"] = "The settings have been saved.",
        ["ZENDATRA.TaxJar.Common.NoNexusRegions"] = "The credentials are valid, but the account has no nexus regions.",
        ["ZENDATRA.TaxJar.Common.NexusRegions"] = "The credentials are valid. Nexus regions: {0}",
        ["ZENDATRA.TaxJar.Common.NoAppropriateNexus"] = "The account has no nexus in this location: no tax is collected.",
        ["ZENDATRA.TaxJar.Common.TestTaxCalculatedSuccessfully"] = "The test tax has been calculated.",
        ["ZENDATRA.TaxJar.Common.TaxCalculationError"] = "Tax calculation error",
        ["ZENDATRA.TaxJar.Common.AddressIsNotFilled"] = "Check the origin address on its <a href=\"{0}\" target=\"_blank\">settings page</a>.",
        ["ZENDATRA.TaxJar.Errors.TaxOriginAddressIsNotSet"] = "The {0} is not set. Set it on the <a href=\"{1}\" target=\"_blank\">{2}</a> page.",
        ["ZENDATRA.TaxJar.Errors.TaxOriginAddressIsNotFullfilled"] = "The {0} is incomplete (missing: {3}). Complete it on the <a href=\"{1}\" target=\"_blank\">{2}</a> page.",
        ["ZENDATRA.TaxJar.Fields.ShippingOrigin"] = "shipping origin address",
        ["ZENDATRA.TaxJar.Fields.DefaultTaxAddress"] = "default tax address",
        ["ZENDATRA.TaxJar.Settings.General.Companyinformation"] = "General settings",
        ["ZENDATRA.TaxJar.Settings.Taxes.Taxsettings"] = "Tax settings",
        ["ZENDATRA.TaxJar.LogsSuccessfullyCleared"] = "The debug log file has been cleared.",
        ["ZENDATRA.TaxJar.LogsClearError"] = "The debug log file could not be cleared: {0}",
        ["ZENDATRA.TaxJar.LogsAreEmpty"] = "The debug log file is empty.",
        ["ZENDATRA.TaxJar.LogDownloadError"] = "The debug log file could not be read: {0}",

        //licence
        ["ZENDATRA.TaxJar.License.Message"] = "TaxJar tax calculation is blocked: {0}. {1} Enter a valid serial number on the plugin configuration page and save it to check the licence again.",
        ["ZENDATRA.TaxJar.License.Status.Valid"] = "the licence is valid",
        ["ZENDATRA.TaxJar.License.Status.Trial"] = "the trial period runs",
        ["ZENDATRA.TaxJar.License.Status.TrialExpired"] = "the trial period has ended",
        ["ZENDATRA.TaxJar.License.Status.Expired"] = "the licence has expired or is not valid for this store",

        //tax categories
        ["Plugins.Tax.TaxJar.CategoryGeneralDescription"] = "General (fully taxable)",
        ["Plugins.Tax.TaxJar.Category.ImportedNumber"] = "{0} TaxJar categories have been imported.",
        ["Plugins.Tax.TaxJar.Category.ImportedNumber.Error"] = "The TaxJar categories could not be imported. See the log for details.",
        ["Plugins.Tax.TaxJar.Category.ImportedNumber.Deleted"] = "{0} imported unused tax categories have been deleted.",
        ["Plugins.Tax.TaxJar.Category.ImportedNumber.BrokenLinks"] = "{0} imported tax categories are used by products and have been kept.",
        ["Plugins.Tax.TaxJar.Category.ImportedNumber.DeleteError"] = "The imported tax categories could not be deleted. See the log for details.",

        //enums
        [ENUMS_PREFIX + "TransactionSyncEvent.OrderPlaced"] = "Order placed",
        [ENUMS_PREFIX + "TransactionSyncEvent.OrderPaid"] = "Order paid",
        [ENUMS_PREFIX + "TransactionSyncEvent.OrderCompleted"] = "Order completed",
        [ENUMS_PREFIX + "TransactionSyncEvent.Audited"] = "Never (orders are not reported)",
        [ENUMS_PREFIX + "TaxOriginAddressType.ShippingOrigin"] = "Shipping origin address",
        [ENUMS_PREFIX + "TaxOriginAddressType.DefaultTaxAddress"] = "Default tax address",
        [ENUMS_PREFIX + "TaxRequestType.Unknown"] = "Unknown",
        [ENUMS_PREFIX + "TaxRequestType.CartTax"] = "Cart tax",
        [ENUMS_PREFIX + "TaxRequestType.AddressTaxRate"] = "Tax rate",
        [ENUMS_PREFIX + "TaxRequestType.OrderTransaction"] = "Order transaction",
        [ENUMS_PREFIX + "TaxRequestType.Refund"] = "Refund",
        [ENUMS_PREFIX + "TaxRequestType.Void"] = "Order voided",
        [ENUMS_PREFIX + "TaxRequestType.OrderCancelled"] = "Order cancelled",
        [ENUMS_PREFIX + "TaxRequestType.OrderDeleted"] = "Order deleted",
        [ENUMS_PREFIX + "TaxRequestType.ConnectionTest"] = "Credentials check",
        [ENUMS_PREFIX + "TaxRequestType.NexusRegions"] = "Nexus regions",
        [ENUMS_PREFIX + "TaxRequestType.Categories"] = "Product tax categories",
        [ENUMS_PREFIX + "TaxRequestType.TestCalculation"] = "Test calculation"
    };

    #endregion

    #region Methods

    /// <summary>
    /// Adds the resources
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static async Task InstallAsync()
    {
        // Resolved through the engine because the class is static. The whole dictionary goes in
        // one call with no language id; keys already in the database get these texts again, so
        // rerunning install overwrites values edited by hand with the English text here, while
        // keys that are new are added.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Deletes the resources
    /// </summary>
    /// <param name="systemName">Plugin system name</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static async Task UnInstallAsync(string systemName)
    {
        // Resolved once and reused for every prefix in the loop.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

        // Deletes by prefix, one call per entry in _prefixes, five calls in all. Each call removes
        // every resource whose key starts with that prefix, including keys not listed in
        // _resources, such as one added later by an administrator under the same prefix. A
        // dictionary key that started with none of these prefixes would stay behind after
        // uninstall, which is why each new key has to use one of them.
        foreach (var prefix in _prefixes)
            await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>
    /// Adds new resources and updates the changed ones
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public static async Task UpdateAsync()
    {
        // Update reuses install because add-or-update covers both new keys and changed texts; a
        // key dropped from _resources is not removed here and stays until UnInstallAsync deletes
        // its prefix.
        await InstallAsync();
    }

    #endregion
}
