/*
 * Serves the admin configuration page for the TaxJar tax provider. The GET Configure action builds
 * the page model from the stored TaxJarSettings, per-customer block visibility attributes, the
 * account's nexus regions and a warning about the tax origin address. The POST actions share the
 * Configure action name and are told apart by which submit button the form carries (save,
 * check-credentials, test-tax); each one does its work, queues notifications and then calls the
 * GET Configure to render the same view again. Settings are changed on the injected
 * _taxJarSettings instance, saved through ISettingService, and then the all-settings cache entry
 * is removed. Other actions return the transaction log grid as JSON, download or clear the log
 * file kept by _zendatraLogger, answer origin address type changes with JSON, and ask _vsn to
 * extend a trial.
 */
using MelveVo.Plugin.Tax.TaxJar.Api;
using MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Logger;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using System.Text;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Controllers;

public class TaxJarSettingsController : BaseAdminController
{
    #region Fields

    protected readonly TaxJarManager _taxJarManager;
    /// <summary>
    /// Settings instance shared by all actions of this request; the save action writes posted
    /// values into it before persisting it, so later reads in the same request see the new values.
    /// </summary>
    protected readonly TaxJarSettings _taxJarSettings;
    protected readonly TaxTransactionLogService _taxTransactionLogService;
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly IBaseAdminModelFactory _baseAdminModelFactory;
    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITaxPluginManager _taxPluginManager;
    protected readonly IWorkContext _workContext;
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public TaxJarSettingsController(
        TaxJarManager taxJarManager,
        TaxJarSettings taxJarSettings,
        TaxTransactionLogService taxTransactionLogService,
        ZENDATRALogger zendatraLogger,
        IBaseAdminModelFactory baseAdminModelFactory,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ITaxPluginManager taxPluginManager,
        IWorkContext workContext,
        TestDataPlugin vsn)
    {
        _taxJarManager = taxJarManager;
        _taxJarSettings = taxJarSettings;
        _taxTransactionLogService = taxTransactionLogService;
        _zendatraLogger = zendatraLogger;
        _baseAdminModelFactory = baseAdminModelFactory;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _taxPluginManager = taxPluginManager;
        _workContext = workContext;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Display licence message
    /// </summary>
    protected async Task NotifyAboutLicenceAsync()
    {
        // An empty or null message means there is nothing to report, so no notification is added.
        var message = await _vsn.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message);
    }

    /// <summary>
    /// Log debug message
    /// </summary>
    /// <param name="message">Message to add</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task LogMessageAsync(string message)
    {
        // Debug lines reach the log file only while showDebugInfo is on; otherwise the message is
        // dropped.
        if (_taxJarSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Normalize a code list saved in settings
    /// </summary>
    /// <param name="value">Raw code list</param>
    /// <returns>Normalized comma separated code list</returns>
    protected static string NormalizeCodes(string value)
    {
        // Null input is treated as an empty list, so the result is an empty string. Entries are
        // trimmed, blanks dropped, upper-cased, and duplicates removed after upper-casing, keeping
        // the first occurrence. For example, if ',' is among the separators, " us, ca,US" becomes
        // "US, CA".
        var codes = (value ?? string.Empty)
            .Split(TaxJarDefaults.CodeSeparators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.ToUpperInvariant())
            .Distinct();

        return string.Join(", ", codes);
    }

    /// <summary>
    /// Format nexus regions to strings
    /// </summary>
    /// <param name="regions">Nexus regions</param>
    /// <returns>Formatted nexus regions</returns>
    protected static IList<string> FormatNexusRegions(IEnumerable<NexusRegion> regions)
    {
        // Regions with a region code show that code and name, with the country code added in
        // brackets unless the country is US (compared without case). Regions without one show
        // country code and name. For example, CA/California/US gives "CA - California" and
        // ON/Ontario/CA gives "ON - Ontario (CA)". A null input gives an empty list.
        return regions?.Select(region =>
            !string.IsNullOrEmpty(region.RegionCode) ?
            $"{region.RegionCode} - {region.Region}{(string.Equals(region.CountryCode, "US", StringComparison.OrdinalIgnoreCase) ? string.Empty : $" ({region.CountryCode})")}" :
            $"{region.CountryCode} - {region.Country}")
            .ToList() ?? [];
    }

    /// <summary>
    /// Prepare warning notification if tax origin address type is not fully filled yet
    /// </summary>
    /// <param name="addressType">Tax origin address type</param>
    /// <returns>The value of notification message</returns>
    protected async Task<string> PrepareTaxOriginAddressWarningAsync(TaxOriginAddressType addressType)
    {
        // Picks the address label, the name of the settings page where that address is edited, and
        // that page's URL. Any other type gives three nulls.
        var (addressName, settingsPageName, settingsPageUrl) = addressType switch
        {
            TaxOriginAddressType.ShippingOrigin => (
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Fields.ShippingOrigin"),
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Settings.General.Companyinformation"),
                Url.Action("CompanyInformation", "Setting")),
            TaxOriginAddressType.DefaultTaxAddress => (
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Fields.DefaultTaxAddress"),
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Settings.Taxes.Taxsettings"),
                Url.Action("TaxSettings", "Setting")),
            _ => (null, null, null),
        };

        // Types without an origin address to check produce no warning.
        if (addressName is null)
            return null;

        var address = await _taxJarManager.GetTaxOriginAddressAsync(addressType);

        // Format arguments are the address label, the settings page URL and the page name, in that
        // order.
        if (address == null)
            return string.Format(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Errors.TaxOriginAddressIsNotSet"),
                addressName, settingsPageUrl, settingsPageName);

        var missingFields = await _taxJarManager.GetMissingOriginAddressFieldsAsync(address);

        // A fully filled address gives null, which callers read as "no warning".
        if (!missingFields.Any())
            return null;

        var fieldNames = new List<string>();

        // Each missing field comes back as a resource key and is turned into its localized name
        // before joining.
        foreach (var item in missingFields)
            fieldNames.Add(await _localizationService.GetResourceAsync(item));

        // Same format arguments as the unset-address message, plus a fourth: the comma-joined list
        // of missing fields.
        return string.Format(
            await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Errors.TaxOriginAddressIsNotFullfilled"),
            addressName, settingsPageUrl, settingsPageName, string.Join(", ", fieldNames));
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> Configure(string testTaxResult = null)
    {
        // Locale resources are updated on every page load, before any resource string below is
        // read.
        await InstallLocaleResources.UpdateAsync();

        // The current admin is needed because the Hide*Block flags are generic attributes stored
        // per customer, so each admin keeps their own collapsed blocks.
        var customer = await _workContext.GetCurrentCustomerAsync();
        var model = new ConfigurationModel
        {
            ApiToken = _taxJarSettings.ApiToken,
            UseSandbox = _taxJarSettings.UseSandbox,
            EnableLogging = _taxJarSettings.EnableLogging,
            TaxCalculationOnly = _taxJarSettings.TaxCalculationOnly,
            TransactionSyncEventId = (int)_taxJarSettings.TransactionSyncEvent,
            TaxOriginAddressTypeId = (int)_taxJarSettings.TaxOriginAddressType,
            SkipNonNexusRegions = _taxJarSettings.SkipNonNexusRegions,
            GetTaxRateByAddressOnly = _taxJarSettings.GetTaxRateByAddressOnly,
            TaxRateByAddressCacheTime = _taxJarSettings.TaxRateByAddressCacheTime,
            GetTaxTotalAfterShippingMethodOnly = _taxJarSettings.GetTaxTotalAfterShippingMethodOnly,
            TaxTotalCacheTime = _taxJarSettings.TaxTotalCacheTime,
            PaymentFeeTaxCode = _taxJarSettings.PaymentFeeTaxCode,
            AllowCountryCodes = _taxJarSettings.AllowCountryCodes,
            AllowStateProvinceCodes = _taxJarSettings.AllowStateProvinceCodes,
            DenyStateProvinceCodes = _taxJarSettings.DenyStateProvinceCodes,
            TestTaxResult = testTaxResult,
            showDebugInfo = _taxJarSettings.showDebugInfo,
            SerialNumber = _taxJarSettings.SerialNumber,
            LicenseStatus = await _vsn.GetLicenseStatusAsync(),
            StoreUrl = await _vsn.GetStoreUrlAsync(),
            TrialPeriodEnd = _vsn.GetTrialPeriodEnd(),
            IsConfigured = !string.IsNullOrWhiteSpace(_taxJarSettings.ApiToken),
            IsActiveProvider = await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName),
            TaxOriginAddressTypes = (await TaxOriginAddressType.ShippingOrigin.ToSelectListAsync(false))
                .Select(type => new SelectListItem(type.Text, type.Value)).ToList(),
            TransactionSyncEvents = (await TransactionSyncEvent.OrderPaid.ToSelectListAsync(false))
                .Select(type => new SelectListItem(type.Text, type.Value)).ToList(),
            HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, TaxJarDefaults.HideLicenseBlock),
            HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, TaxJarDefaults.HideGeneralBlock),
            HideLogBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, TaxJarDefaults.HideLogBlock),
            HideTestTaxBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, TaxJarDefaults.HideTestTaxBlock)
        };

        // Nexus regions are fetched only when a token is set, so an unconfigured plugin makes no
        // API call here.
        if (model.IsConfigured)
            model.NexusRegions = FormatNexusRegions(await _taxJarManager.GetNexusRegionsAsync());

        //prepare countries list
        await _baseAdminModelFactory.PrepareCountriesAsync(model.TestAddress.AvailableCountries);

        //prepare states and provinces list
        await _baseAdminModelFactory.PrepareStatesAndProvincesAsync(model.TestAddress.AvailableStates,
            model.TestAddress.CountryId);

        model.TaxTransactionLogSearchModel.SetGridPageSize();
        // The request type with value "0" is removed from the enum list and an "All" item with
        // value 0 is put first. LogList reads 0 as "no filter".
        model.TaxTransactionLogSearchModel.AvailableRequestTypes = (await TaxRequestType.CartTax.ToSelectListAsync(false))
            .Where(type => type.Value != "0")
            .Select(type => new SelectListItem(type.Text, type.Value)).ToList();
        model.TaxTransactionLogSearchModel.AvailableRequestTypes.Insert(0,
            new SelectListItem(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.All"), "0"));

        model.TaxOriginAddressWarning = await PrepareTaxOriginAddressWarningAsync(_taxJarSettings.TaxOriginAddressType);
        // Besides being stored in the model, the warning is shown as a notification with encoding
        // turned off, so the settings page URL placed in the message can render as a link.
        if (!string.IsNullOrEmpty(model.TaxOriginAddressWarning))
            _notificationService.WarningNotification(model.TaxOriginAddressWarning, false);

        await NotifyAboutLicenceAsync();

        // The explicit plugin view path is needed because the view lives under the plugin folder,
        // not under the admin area's view folders.
        return View("~/Plugins/Tax.TaxJar/Areas/Admin/Views/TaxJarSettings/Configure.cshtml", model);
    }

    /// <summary>
    /// Selected only when the form posts the "save" button. The other POST Configure handlers are
    /// chosen the same way by their own buttons.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // The debug flag, serial number and logging flag are saved one by one and the caches
        // cleared before validation, so these three persist even when the rest of the form is
        // invalid.
        _taxJarSettings.showDebugInfo = model.showDebugInfo;
        // A null serial number is stored as an empty string, never as null.
        _taxJarSettings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;
        _taxJarSettings.EnableLogging = model.EnableLogging;
        await _settingService.SaveSettingAsync(_taxJarSettings, setting => setting.showDebugInfo);
        await _settingService.SaveSettingAsync(_taxJarSettings, setting => setting.SerialNumber);
        await _settingService.SaveSettingAsync(_taxJarSettings, setting => setting.EnableLogging);
        await _settingService.ClearCacheAsync();

        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        // Refreshed after the cache clear so that _vsn reads the serial number just saved.
        await _vsn.RefreshRegisterAsync();

        // When invalid, the page is rebuilt from stored settings, so the other posted values are
        // not applied.
        if (!ModelState.IsValid)
            return await Configure();

        // The account cache is cleared before the token and sandbox flag change, so later calls do
        // not reuse data fetched with the old credentials.
        await _taxJarManager.ClearAccountCacheAsync();

        _taxJarSettings.ApiToken = model.ApiToken?.Trim();
        _taxJarSettings.UseSandbox = model.UseSandbox;
        _taxJarSettings.TaxCalculationOnly = model.TaxCalculationOnly;
        // An id that is not a defined TransactionSyncEvent value falls back to Audited instead of
        // storing an unknown value.
        _taxJarSettings.TransactionSyncEvent = Enum.IsDefined(typeof(TransactionSyncEvent), model.TransactionSyncEventId) ?
            (TransactionSyncEvent)model.TransactionSyncEventId : TransactionSyncEvent.Audited;
        _taxJarSettings.TaxOriginAddressType = (TaxOriginAddressType)model.TaxOriginAddressTypeId;
        _taxJarSettings.SkipNonNexusRegions = model.SkipNonNexusRegions;
        _taxJarSettings.GetTaxRateByAddressOnly = model.GetTaxRateByAddressOnly;
        _taxJarSettings.TaxRateByAddressCacheTime = model.TaxRateByAddressCacheTime;
        _taxJarSettings.GetTaxTotalAfterShippingMethodOnly = model.GetTaxTotalAfterShippingMethodOnly;
        _taxJarSettings.TaxTotalCacheTime = model.TaxTotalCacheTime;
        // A blank code is stored as an empty string. Otherwise it is trimmed and cut to at most 25
        // characters.
        _taxJarSettings.PaymentFeeTaxCode = string.IsNullOrWhiteSpace(model.PaymentFeeTaxCode) ?
            string.Empty : CommonHelper.EnsureMaximumLength(model.PaymentFeeTaxCode.Trim(), 25);
        _taxJarSettings.AllowCountryCodes = NormalizeCodes(model.AllowCountryCodes);
        _taxJarSettings.AllowStateProvinceCodes = NormalizeCodes(model.AllowStateProvinceCodes);
        _taxJarSettings.DenyStateProvinceCodes = NormalizeCodes(model.DenyStateProvinceCodes);

        // Saves every property of the settings object, including the three already saved above.
        await _settingService.SaveSettingAsync(_taxJarSettings);

        // Removing the all-settings dictionary cache entry makes later reads load the values just
        // saved.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.SettingsSaved"));

        // The view is rebuilt from the saved settings, not from the posted model.
        return await Configure();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> LogList(TaxTransactionLogSearchModel searchModel)
    {
        // A RequestTypeId of 0 (the "All" item) becomes null, so every type is returned. The
        // grid's page number is lowered by one for the service. One day is added to the end date,
        // so a date picked without a time still covers entries made later that day.
        var logs = await _taxTransactionLogService.GetTaxTransactionLogsAsync(
            searchModel.RequestTypeId > 0 ? searchModel.RequestTypeId : null,
            searchModel.CreatedFrom, searchModel.CreatedTo?.AddDays(1),
            searchModel.Page - 1, searchModel.PageSize);

        var model = await new TaxTransactionLogListModel().PrepareToGridAsync(searchModel, logs, () =>
        {
            // Each log is projected asynchronously. The request type name is the localized enum
            // text, and the email is null when no customer has the logged id.
            return logs.SelectAwait(async log => new TaxTransactionLogModel
            {
                Id = log.Id,
                RequestTypeId = log.RequestTypeId,
                RequestType = await _localizationService.GetLocalizedEnumAsync((TaxRequestType)log.RequestTypeId),
                StatusCode = log.StatusCode,
                Url = log.Url,
                RequestMessage = log.RequestMessage,
                ResponseMessage = log.ResponseMessage,
                CustomerId = log.CustomerId,
                CustomerEmail = (await _customerService.GetCustomerByIdAsync(log.CustomerId))?.Email,
                CreatedDate = log.CreatedDateUtc
            });
        });

        return Json(model);
    }

    /// <summary>
    /// Runs when the form posts the "check-credentials" button. It uses the stored settings, not
    /// posted values, so unsaved edits are not tested.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("check-credentials")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> CheckCredentials()
    {
        var (regions, error) = await _taxJarManager.CheckConnectionAsync();

        // An error takes priority. With no error, an empty region list is a warning, and any
        // regions are listed in the success message.
        if (!string.IsNullOrEmpty(error))
        {
            var message = await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.Error");
            _notificationService.ErrorNotification(message + ": " + error);
        }
        else if (!regions.Any())
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.NoNexusRegions"));
        }
        else
        {
            var message = await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.NexusRegions");
            // Each region is shown by its region code, or by its country code when it has none.
            _notificationService.SuccessNotification(string.Format(message, string.Join(", ", regions.Select(region => region.RegionCode ?? region.CountryCode))));
        }

        return await Configure();
    }

    /// <summary>
    /// Runs when the form posts the "test-tax" button. The result text is passed back to Configure
    /// so the page can display it.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test-tax")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> TestTaxRequest(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
            return await Configure();

        // Only the test address fields are copied into a new Address. A null TestAddress gives an
        // address with all fields null.
        var (taxResult, error) = await _taxJarManager.CalculateTestTaxAsync(new Address
        {
            City = model.TestAddress?.City,
            CountryId = model.TestAddress?.CountryId,
            Address1 = model.TestAddress?.Address1,
            ZipPostalCode = model.TestAddress?.ZipPostalCode,
            StateProvinceId = model.TestAddress?.StateProvinceId
        });

        var testTaxResult = new StringBuilder();

        if (taxResult is not null)
        {
            var breakdown = taxResult.Breakdown;
            // The combined rate from the breakdown is preferred, then the top-level rate, then 0.
            // Rates are fractions, so they are multiplied by 100 for display: 0.0725 prints as
            // "7.25".
            var taxRate = breakdown?.CombinedTaxRate ?? taxResult.Rate ?? 0;

            testTaxResult.AppendLine($"Amount: {taxResult.AmountToCollect ?? 0:0.00}; Rate: {taxRate * 100:0.####}");
            // These flags are nullable. Only an explicit true prints "true"; null prints "false".
            testTaxResult.AppendLine($"HasNexus: {(taxResult.HasNexus == true ? "true" : "false")}; " +
                $"FreightTaxable: {(taxResult.FreightTaxable == true ? "true" : "false")}; Source: {taxResult.TaxSource}");

            if (taxResult.Jurisdictions is not null)
            {
                // Empty jurisdiction names are skipped, so a result with only state and city gives
                // "State - City".
                var locations = new[]
                {
                    taxResult.Jurisdictions.Country,
                    taxResult.Jurisdictions.State,
                    taxResult.Jurisdictions.County,
                    taxResult.Jurisdictions.City
                }.Where(name => !string.IsNullOrEmpty(name));
                testTaxResult.AppendLine($"Location: {string.Join(" - ", locations)}");
            }

            if (breakdown != null)
            {
                // Each rate line is added only when the breakdown has that rate; null rates are
                // left out.
                AddJurisdictionRate("State", breakdown.StateTaxRate);
                AddJurisdictionRate("County", breakdown.CountyTaxRate);
                AddJurisdictionRate("City", breakdown.CityTaxRate);
                AddJurisdictionRate("Special", breakdown.SpecialTaxRate);
                AddJurisdictionRate("Country", breakdown.CountryTaxRate);
                AddJurisdictionRate("GST", breakdown.GstTaxRate);
                AddJurisdictionRate("PST", breakdown.PstTaxRate);
                AddJurisdictionRate("QST", breakdown.QstTaxRate);
            }

            // The no-nexus note is added only for an explicit false, not when HasNexus is null.
            if (taxResult.HasNexus == false)
                testTaxResult.AppendLine(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.NoAppropriateNexus"));

            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.TestTaxCalculatedSuccessfully"));
        }
        else
        {
            // On failure the error text goes both into the notification and into the result shown
            // on the page.
            _notificationService.ErrorNotification(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.TaxCalculationError") + ": " + error);
            testTaxResult.AppendLine(error);
        }

        // Written to the log file only while showDebugInfo is on.
        await LogMessageAsync($@"Address: {model.TestAddress?.Address1}, {model.TestAddress?.City},
            {model.TestAddress?.ZipPostalCode}, {model.TestAddress?.StateProvinceId}, {model.TestAddress?.CountryId}{Environment.NewLine}{testTaxResult}");

        return await Configure(testTaxResult.ToString());

        // Local helper that appends a rate line as a percentage with up to four decimals, skipping
        // null rates.
        void AddJurisdictionRate(string name, decimal? jurisdictionRate)
        {
            if (jurisdictionRate != null)
                testTaxResult.AppendLine($"{name}: {jurisdictionRate * 100:0.####}");
        }
    }

    /// <summary>
    /// Answers an AJAX change of the origin address type with JSON holding a message in Result. A
    /// warning from the address check comes first.
    /// </summary>
    public async Task<IActionResult> ChangeOriginAddressType(int typeId)
    {
        var errorMessage = await PrepareTaxOriginAddressWarningAsync((TaxOriginAddressType)typeId);
        if (!string.IsNullOrEmpty(errorMessage))
            return Json(new { Result = errorMessage });

        // With no warning, the two known address types return a message built from the
        // AddressIsNotFilled resource with their settings page URL. Any other type id gives a null
        // Result.
        var actionUrl = (TaxOriginAddressType)typeId switch
        {
            TaxOriginAddressType.ShippingOrigin => string.Format(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.AddressIsNotFilled"),
                Url.Action("CompanyInformation", "Setting")),
            TaxOriginAddressType.DefaultTaxAddress => string.Format(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.Common.AddressIsNotFilled"),
                Url.Action("TaxSettings", "Setting")),
            _ => null,
        };

        return Json(new { Result = actionUrl });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // An empty or null error string means the log file was cleared.
        var error = await _zendatraLogger.ClearLogFileAsync();

        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.LogsSuccessfullyCleared"));
        else
            _notificationService.ErrorNotification(
                string.Format(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.LogsClearError"), error));

        // Redirects with a fragment that points at the log tab, so the page opens on that tab.
        return RedirectToAction("Configure", null, null, $"log-{TaxJarDefaults.PluginTabId}-tab-link");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        // Non-null data means there is something to download. Null data with no error means the
        // log is empty, which gives a warning instead of an error.
        var (data, error) = await _zendatraLogger.ReadAllBytesAsync();

        // The bytes are sent as a plain-text file under the logger's own file name.
        if (data is not null)
            return File(data, MimeTypes.TextPlain, _zendatraLogger.GetFileName());

        if (string.IsNullOrEmpty(error))
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.LogsAreEmpty"));
        else
            _notificationService.ErrorNotification(
                string.Format(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.LogDownloadError"), error));

        return RedirectToAction("Configure", null, null, $"log-{TaxJarDefaults.PluginTabId}-tab-link");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On success a fixed English message is shown.
        if (await _vsn.RenewTrialPeriodAsync())
            _notificationService.SuccessNotification("Trial successfully extended.");
        else
        {
            // On failure the debug text from _vsn is logged (only while showDebugInfo is on), then
            // each error it reports becomes its own notification.
            await LogMessageAsync(_vsn.GetDebug());

            if (_vsn.HasErrors())
                foreach (var error in _vsn.GetErrors())
                    _notificationService.ErrorNotification(error);
        }

        // Redirects without a fragment, so the page opens on its default tab.
        return RedirectToAction("Configure");
    }

    #endregion
}
