/*
 * Computes sales tax for nopCommerce orders and products through TaxJarManager, and adds an admin
 * widget that shows exemption types on customer and customer-role pages. GetTaxRateAsync answers
 * per-product rate queries and GetTaxTotalAsync computes an order's tax total. Both resolve a tax
 * address context first, check the license status through the injected plugin, then hand the
 * request to the manager and turn its answer into either a value or an error list.
 * GetTaxTotalAsync remembers its result for the rest of the HTTP request in HttpContext.Items, and
 * keeps successful results across requests in the static cache, keyed by customer and a hash of
 * the request. Install, uninstall and update manage the settings, widget activation, the active
 * tax provider and locale resources.
 */
using System.Text;
using MelveVo.Plugin.Tax.TaxJar.Api;
using MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Components;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Logger;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Tax.TaxJar
{
    /// <summary>
    /// Represents the TaxJar tax provider
    /// </summary>
    public class TaxJarProvider : BasePlugin, ITaxProvider, IWidgetPlugin
    {
        #region Fields

        /// <summary>
        /// Settings read on every call; showDebugInfo controls all debug logging below, and
        /// SkipNonNexusRegions, GetTaxTotalAfterShippingMethodOnly and TaxTotalCacheTime control
        /// which steps GetTaxTotalAsync runs.
        /// </summary>
        protected readonly TaxJarSettings _taxJarSettings;
        protected readonly TaxJarManager _taxJarManager;
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IHttpContextAccessor _httpContextAccessor;
        protected readonly ILogger _logger;
        protected readonly INopUrlHelper _nopUrlHelper;
        protected readonly ISettingService _settingService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly ITaxPluginManager _taxPluginManager;
        protected readonly TaxSettings _taxSettings;
        protected readonly WidgetSettings _widgetSettings;
        /// <summary>
        /// Source of the license status and the license message used by CheckLicenseAsync.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor

        public TaxJarProvider(TaxJarSettings taxJarSettings,
            TaxJarManager taxJarManager,
            ZENDATRALogger zendatraLogger,
            IHttpContextAccessor httpContextAccessor,
            ILogger logger,
            INopUrlHelper nopUrlHelper,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ITaxPluginManager taxPluginManager,
            TaxSettings taxSettings,
            TestDataPlugin vsn,
            WidgetSettings widgetSettings)
        {
            _taxJarSettings = taxJarSettings;
            _taxJarManager = taxJarManager;
            _zendatraLogger = zendatraLogger;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
            _nopUrlHelper = nopUrlHelper;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _taxPluginManager = taxPluginManager;
            _taxSettings = taxSettings;
            _vsn = vsn;
            _widgetSettings = widgetSettings;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Inserts a log message
        /// </summary>
        /// <param name="message">Message</param>
        protected async Task LogMessageAsync(string message)
        {
            // Debug messages are written only when showDebugInfo is on; the general logger is not
            // used here.
            if (_taxJarSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Inserts a log message once per request
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="message">Message</param>
        protected async Task LogOncePerRequestAsync(string key, string message)
        {
            if (!_taxJarSettings.showDebugInfo)
                return;

            // HttpContext is null outside a web request, so Items can be null as well.
            var httpContextItems = _httpContextAccessor.HttpContext?.Items;
            // TryAdd fails when the key is already present, which means this message was already
            // logged in the current request. When Items is null, the comparison null == false is
            // false, so the message is logged on every call.
            if (httpContextItems?.TryAdd(key, true) == false)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Checks whether a license is valid
        /// </summary>
        /// <returns>Task with null or the license message</returns>
        protected async Task<string> CheckLicenseAsync()
        {
            //check license/trial status
            LicenseStatus licenseStatus;
            // Any failure to read the license status blocks tax calculation: the exception text
            // becomes the error returned to the caller.
            try
            {
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception exc)
            {
                // A failure while logging is swallowed, so the license error message is still
                // returned.
                try { await _logger.ErrorAsync(exc.Message, exc); } catch { }
                return exc.Message;
            }

            // Only the two expired states block calculation; every other status yields null, which
            // callers treat as licensed.
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
                return await _vsn.GetMessageAboutLicenceAsync();

            return null;
        }

        /// <summary>
        /// Returns the combined tax rate as a percentage for the specified TaxJar response
        /// </summary>
        /// <param name="tax">TaxJar tax response</param>
        protected static decimal GetCombinedTaxRate(TaxResult tax)
        {
            // A missing amount or taxable amount counts as zero, and either one being non-positive
            // gives a rate of 0 instead of a division by zero.
            var amountToCollect = tax.AmountToCollect.GetValueOrDefault();
            var taxableAmount = tax.TaxableAmount.GetValueOrDefault();
            if (amountToCollect <= 0 || taxableAmount <= 0)
                return 0;

            // The breakdown rate is a fraction, not a percentage; it is 0 when there is no
            // breakdown.
            var combinedTaxRate = tax.Breakdown?.CombinedTaxRate.GetValueOrDefault() ?? 0;
            const decimal roundingTolerancePerLine = 0.02M;
            // The tolerance allows 0.02 of rounding per line item plus one more step. With two
            // line items it is 0.02 * 3 = 0.06.
            var roundingTolerance = roundingTolerancePerLine * Math.Max(1, (tax.Breakdown?.LineItems?.Count ?? 0) + 1);
            // The breakdown rate is used only when it reproduces the collected amount within the
            // tolerance. For example, taxable 100, collected 8.25 and rate 0.0825 give |8.25 -
            // 8.25| = 0, so the result is 8.25.
            if (combinedTaxRate > 0 && Math.Abs(taxableAmount * combinedTaxRate - amountToCollect) <= roundingTolerance)
                return combinedTaxRate * 100;

            // Otherwise the effective rate is derived from the amounts. For example, 7.50
            // collected on 90 taxable gives 8.333..., which rounds to 8.33.
            return Math.Round(amountToCollect / taxableAmount * 100, 2, MidpointRounding.AwayFromZero);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets tax rate
        /// </summary>
        /// <param name="taxRateRequest">Tax rate request</param>
        /// <returns>Represents a response of getting tax rate</returns>
        public async Task<TaxRateResult> GetTaxRateAsync(TaxRateRequest taxRateRequest)
        {
            // A request or customer that is null cannot be resolved to an address, so a
            // missing-data error is returned instead of a rate.
            if (taxRateRequest?.Customer == null)
                return new() { Errors = new List<string> { TaxJarService.TaxJarError.MissingData } };

            // The context says whether a usable tax address exists, where it came from and whether
            // shipping or a pickup point applies.
            var taxContext = await _taxJarManager.GetTaxAddressContextAsync(taxRateRequest.Customer, taxRateRequest.CurrentStoreId);

            // With no address entered the rate is zero without an error, and the license check is
            // skipped.
            if (!taxContext.IsTaxAddressEntered)
            {
                var address = taxContext.TaxAddress;
                // The key is per customer, so a page that asks rates for many products logs this
                // decision once per request.
                var decisionKey = $"TaxJarTaxRateDecision{taxRateRequest.Customer.Id}";
                await LogOncePerRequestAsync(decisionKey, $"TaxJar tax rate decision for customer {taxRateRequest.Customer.Id}: " +
                    $"RequiresShipping={taxContext.RequiresShipping}, " +
                    $"PickupPointSelected={taxContext.PickupPointSelected}, " +
                    $"AddressSource={taxContext.AddressSource}, AddressId={address?.Id}, CountryId={address?.CountryId}, " +
                    $"ZipPostalCode={address?.ZipPostalCode}, " + "Result=NoTax (address not entered)");
                return new() { TaxRate = decimal.Zero };
            }

            // The license is checked only after an address exists. Any non-empty message replaces
            // the rate with an error.
            var licenseMessage = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
                return new() { Errors = [licenseMessage] };

            // The manager returns the rate, an error text and an optional cache note, which is
            // used here only for logging.
            var (taxRate, error, logMessage) = await _taxJarManager.GetTaxRateAsync(taxRateRequest, taxContext);

            // TaxAddress is read without a null check here, because this point is reached only
            // when IsTaxAddressEntered was true.
            if (_taxJarSettings.showDebugInfo)
            {
                var taxAddress = taxContext.TaxAddress;
                var message = $"TaxJar tax rate for customer {taxRateRequest.Customer.Id} " +
                    $"(product {taxRateRequest.Product?.Id}, taxCategory {taxRateRequest.TaxCategoryId}, source {taxContext.AddressSource}" +
                    $"{Environment.NewLine}Address: {taxAddress.Address1}, {taxAddress.City}, {taxAddress.ZipPostalCode}, " +
                    $"stateProvinceId {taxAddress.StateProvinceId}, countryId {taxAddress.CountryId}{Environment.NewLine}" +
                    $"Rate: {taxRate}, Error: {error}" +
                    (string.IsNullOrEmpty(logMessage) ? string.Empty : $", Cache: {logMessage}");

                // Results without a cache note are logged every time. Results with a cache note
                // are logged only once per customer per request, so only the first such product in
                // a request appears.
                if (string.IsNullOrEmpty(logMessage))
                    await LogMessageAsync(message);
                else
                    await LogOncePerRequestAsync($"TaxJarTaxRateLog{taxRateRequest.Customer.Id}", message);
            }

            // An error takes priority over any rate returned alongside it.
            if (!string.IsNullOrEmpty(error))
                return new() { Errors = [error] };

            return new()
            {
                TaxRate = taxRate
            };
        }

        /// <summary>
        /// Gets tax total
        /// </summary>
        /// <param name="taxTotalRequest">Tax total request</param>
        /// <remarks>
        /// Calculate Sales Tax
        /// 
        /// Calculates the amounts of sales tax to collect for an order.
        /// </remarks>
        /// <returns>Represents a response of getting tax total</returns>
        public async Task<TaxTotalResult> GetTaxTotalAsync(TaxTotalRequest taxTotalRequest)
        {
            // Same guard as GetTaxRateAsync: nothing can be calculated without a customer.
            if (taxTotalRequest?.Customer == null)
                return new() { Errors = new List<string> { TaxJarService.TaxJarError.MissingData } };

            // The per-request memo key includes store, customer and the payment-fee flag, because
            // the total differs when the payment method fee is included.
            var itemsCacheKey = $"TaxJarTaxTotal{taxTotalRequest.StoreId}.Customer{taxTotalRequest.Customer.Id}.PaymentFee{taxTotalRequest.UsePaymentMethodAdditionalFee}";
            var httpContextItems = _httpContextAccessor.HttpContext?.Items;
            // A result stored earlier in this request is returned before the license check or any
            // manager call.
            if (httpContextItems is not null &&
                httpContextItems.TryGetValue(itemsCacheKey, out var cachedResult) &&
                cachedResult is TaxTotalResult httpResult)
                return httpResult;

            // License failures are not stored in Items, so later calls in the same request check
            // the license again.
            var licenseMessage = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
                return new() { Errors = [licenseMessage] };

            // The context gathers the tax address and whether shipping method, pickup point and
            // checkout data are complete.
            var context = await _taxJarManager.PrepareTaxTotalContextAsync(taxTotalRequest);
            var taxAddress = context.TaxAddress;

            // This exit returns an empty result but does not store it in Items, so later calls in
            // the request repeat the preparation.
            if (!context.IsTaxAddressEntered)
            {
                await LogMessageAsync($"No tax collected for customer {taxTotalRequest.Customer.Id} " +
                    $"(requiresShipping {context.RequiresShipping}, " +
                    $"pickupPointSelected {context.PickupPointSelected}, addressSource {context.AddressSource}, " +
                    $"addressId {taxAddress?.Id}, countryId {taxAddress?.CountryId}, zipPostalCode {taxAddress?.ZipPostalCode}): " +
                    $"no shipping address, pickup location or billing address.");
                return new();
            }

            // The address is checked against the allow and deny lists of country and state codes,
            // and allowanceError explains a rejection.
            var (addressAllowed, allowanceError) = await _taxJarManager.CheckAddressAllowedAsync(taxAddress);
            if (!addressAllowed)
            {
                var result = new TaxTotalResult();
                await LogMessageAsync($"No tax collected for customer {taxTotalRequest.Customer.Id}: {allowanceError}.");
                // Every early exit from here on stores its empty result, so repeated calls in one
                // request return at once.
                if (httpContextItems is not null)
                    httpContextItems.TryAdd(itemsCacheKey, result);
                return result;
            }

            // The nexus lookup runs only when SkipNonNexusRegions is on. Only a false answer skips
            // the calculation.
            if (_taxJarSettings.SkipNonNexusRegions && await _taxJarManager.HasNexusAsync(taxAddress) == false)
            {
                var result = new TaxTotalResult();
                await LogMessageAsync($"No tax collected for customer {taxTotalRequest.Customer.Id}: " +
                    $"No nexus for state {taxAddress.StateProvinceId}, country {taxAddress.CountryId}.");
                if (httpContextItems is not null)
                    httpContextItems.TryAdd(itemsCacheKey, result);
                return result;
            }

            // With this setting on, no tax is requested until checkout data (shipping method or
            // pickup point) is complete, which avoids API calls for a partial cart.
            if (_taxJarSettings.GetTaxTotalAfterShippingMethodOnly && !context.IsCheckoutDataComplete)
            {
                var result = new TaxTotalResult();
                await LogMessageAsync($"No tax collected for customer {taxTotalRequest.Customer.Id}: Order data not collected yet " +
                    $"(requiresShipping {context.RequiresShipping}, shippingMethodSelected {context.ShippingMethodSelected}, pickupPointSelected {context.PickupPointSelected}).");
                if (httpContextItems is not null)
                    httpContextItems.TryAdd(itemsCacheKey, result);
                return result;
            }

            // The request can come back null together with an error. That error then flows through
            // to the final result.
            var (taxRequest, error) = await _taxJarManager.PrepareTaxTotalModelAsync(taxTotalRequest, context);

            // && binds tighter than ||, so the order is skipped when it is exempt, or when it has
            // no line items and no positive shipping charge.
            if (taxRequest != null && (TaxJarManager.IsExempt(taxRequest.ExemptionType) || !(taxRequest.LineItems?.Any() ?? false) && taxRequest.Shipping <= 0))
            {
                var result = new TaxTotalResult();
                await LogMessageAsync($"No tax collected for customer {taxTotalRequest.Customer.Id}: " +
                    (TaxJarManager.IsExempt(taxRequest.ExemptionType) ? $"Order is exempt of sales tax from {taxRequest.ExemptionType}." : $"No taxable items."));
                if (httpContextItems is not null)
                    httpContextItems.TryAdd(itemsCacheKey, result);
                return result;
            }

            //check response in calculation cache
            var hash = taxRequest != null ? _taxJarManager.GetRequestHash(taxRequest) : string.Empty;
            // Only the first 12 characters of the hash go into log messages; the full hash is part
            // of the cache key.
            var hashSuffix = hash.Length >= 12
                ? hash[..12]
                : hash;
            // Identical request payloads from the same customer share a cache entry, so changing
            // the cart or the address changes the hash and forces a new calculation.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(TaxJarDefaults.TaxTotalCacheKey, taxTotalRequest.Customer.Id, hash);
            // Caching needs a prepared request and a positive TaxTotalCacheTime; a zero setting
            // turns cross-request caching off.
            var canCache = taxRequest != null && _taxJarSettings.TaxTotalCacheTime > 0;
            if (canCache)
            {
                // Each entry's lifetime comes from the plugin setting, not from the cache default.
                cacheKey.CacheTime = _taxJarSettings.TaxTotalCacheTime;
                var cachedTaxTotal = await _staticCacheManager.GetAsync<TaxTotalResult>(cacheKey);
                if (cachedTaxTotal != null)
                {
                    await LogMessageAsync($"Tax calculation for customer {taxTotalRequest.Customer.Id} ({hashSuffix}) from cache. Tax: {cachedTaxTotal.TaxTotal}");
                    if (httpContextItems is not null)
                        httpContextItems.TryAdd(itemsCacheKey, cachedTaxTotal);
                    return cachedTaxTotal;
                }
            }

            // taxResult starts empty, so its TaxTotal stays zero when the calculation fails.
            var taxResult = new TaxTotalResult();
            TaxResult tax = null;
            // When preparation failed, no calculation runs and the preparation error is reported
            // below.
            if (taxRequest != null)
                (tax, error) = await _taxJarManager.CalculateTaxTotalAsync(taxRequest);

            // A result is accepted only with no error and a non-null response.
            if (string.IsNullOrEmpty(error) && tax != null)
            {
                taxResult.TaxTotal = tax.AmountToCollect ?? 0;
                // The whole amount is recorded under one combined rate, so the result has exactly
                // one rate entry.
                taxResult.TaxRates.Add(GetCombinedTaxRate(tax), taxResult.TaxTotal);

                //add new calculation response to cache
                if (canCache)
                    await _staticCacheManager.SetAsync(cacheKey, taxResult);
            }
            else
                taxResult.Errors.Add(error ?? TaxJarService.TaxJarError.RetrievingRate);

            // TaxAddress cannot be null here, because the address checks above returned earlier
            // when it was missing.
            if (_taxJarSettings.showDebugInfo)
            {
                var message = new StringBuilder();
                message.AppendLine($"Tax calculation for customer {taxTotalRequest.Customer.Id} (store {taxTotalRequest.StoreId}, paymentFee {taxTotalRequest.UsePaymentMethodAdditionalFee}, source {context.AddressSource}), Cache: {hashSuffix}");
                message.AppendLine($"Address: {taxAddress.Address1}, {taxAddress.City}, {taxAddress.ZipPostalCode}, stateProvinceId {taxAddress.StateProvinceId}, countryId {taxAddress.CountryId}");
                message.AppendLine($"Total tax collected: {taxResult.TaxTotal}");
                foreach (var taxRate in taxResult.TaxRates)
                    message.AppendLine($"   Tax rate: {taxRate.Key}, collected: {taxRate.Value}");
                if (tax != null)
                {
                    message.AppendLine($"TaxJar response: TaxableAmount {tax.TaxableAmount}, Rate {tax.Rate}, HasNexus {tax.HasNexus}, FreightTaxable {tax.FreightTaxable}, TaxSource {tax.TaxSource}");
                    var breakdown = tax.Breakdown;
                    if (breakdown != null)
                        message.AppendLine($"   StateTaxRate {breakdown.StateTaxRate}, StateTaxCollectable {breakdown.StateTaxCollectable}" +
                            $", CountyTaxRate {breakdown.CountyTaxRate}, CountyTaxCollectable {breakdown.CountyTaxCollectable}" +
                            $", CityTaxRate {breakdown.CityTaxRate}, CityTaxCollectable {breakdown.CityTaxCollectable}" +
                            $", SpecialTaxRate {breakdown.SpecialTaxRate}, SpecialTaxCollectable {breakdown.SpecialDistrictTaxCollectable}");
                }
                foreach (var errorMessage in taxResult.Errors)
                    message.AppendLine($"Error: {errorMessage}");

                await LogMessageAsync(message.ToString());
            }

            // The final result is stored even when it holds errors, so later calls in the same
            // request return the same errors without calling the manager again.
            if (httpContextItems is not null)
                httpContextItems.TryAdd(itemsCacheKey, taxResult);
            return taxResult;
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // Resolves the plugin's admin configuration route to a URL.
            return _nopUrlHelper.RouteUrl(TaxJarDefaults.ConfigurationRouteName);
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Task with widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // The widget appears only on the two admin customer pages, where exemption types are
            // edited.
            return Task.FromResult<IList<string>>(new List<string>
            {
                AdminWidgetZones.CustomerDetailsBlock,
                AdminWidgetZones.CustomerRoleDetailsTop
            });
        }

        /// <summary>
        /// Gets a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            // Both zones use the same exemption-type component, and any other zone gets null.
            if (widgetZone.Equals(AdminWidgetZones.CustomerDetailsBlock) || widgetZone.Equals(AdminWidgetZones.CustomerRoleDetailsTop))
                return typeof(TaxJarExemptionTypeViewComponent);

            return null;
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            //settings
            await _settingService.SaveSettingAsync(new TaxJarSettings
            {
                ApiToken = string.Empty,
                UseSandbox = false,
                EnableLogging = true,
                TaxCalculationOnly = false,
                TransactionSyncEvent = TransactionSyncEvent.OrderPaid,
                TaxOriginAddressType = TaxOriginAddressType.ShippingOrigin,
                SkipNonNexusRegions = true,
                GetTaxRateByAddressOnly = true,
                TaxRateByAddressCacheTime = 480,
                GetTaxTotalAfterShippingMethodOnly = true,
                TaxTotalCacheTime = 60,
                PaymentFeeTaxCode = string.Empty,
                AllowCountryCodes = string.Empty,
                AllowStateProvinceCodes = string.Empty,
                DenyStateProvinceCodes = string.Empty,
                SerialNumber = string.Empty,
                showDebugInfo = false,
                Version = 100,
            });

            // The check keeps a reinstall from adding a duplicate entry to the active widget list.
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(TaxJarDefaults.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(TaxJarDefaults.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            //locales
            await InstallLocaleResources.InstallAsync();

            // The base install runs last, after settings, widget activation and locale resources
            // exist.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //attributes
            await _taxJarManager.DeleteAttributesAsync();

            //whether TaxJar is the default tax provider
            if (TaxJarDefaults.SystemName.Equals(_taxSettings.ActiveTaxProviderSystemName))
            {
                // When this plugin is the active provider, the first other loaded tax provider
                // becomes active. If there is none, the setting becomes null.
                _taxSettings.ActiveTaxProviderSystemName = (await _taxPluginManager
                    .LoadAllPluginsAsync())?.FirstOrDefault(taxProvider => !taxProvider.PluginDescriptor.SystemName.Equals(TaxJarDefaults.SystemName))?.PluginDescriptor.SystemName;

                await _settingService.SaveSettingAsync(_taxSettings);
            }

            // The plugin is removed from the active widgets whether or not it was listed.
            _widgetSettings.ActiveWidgetSystemNames.Remove(TaxJarDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);

            //settings
            await _settingService.DeleteSettingAsync<TaxJarSettings>();

            //locales
            await InstallLocaleResources.UnInstallAsync(TaxJarDefaults.SystemName);

            // The base uninstall runs after the plugin's own data has been removed.
            await base.UninstallAsync();
        }

        /// <summary>
        /// Update the plugin
        /// </summary>
        /// <param name="currentVersion">Current version</param>
        /// <param name="targetVersion">Target version</param>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Settings stored below version 100 are raised to it; higher versions are left
            // unchanged.
            var settings = await _settingService.LoadSettingAsync<TaxJarSettings>();
            if (settings.Version < 100)
            {
                settings.Version = 100;
                await _settingService.SaveSettingAsync(settings);
            }

            // Locale resources are refreshed on every update, whatever the versions passed in.
            await InstallLocaleResources.UpdateAsync();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether widget should be hidden in public store
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion
    }
}
