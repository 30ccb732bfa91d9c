/*
 * Builds TaxJar API requests from Nop orders, carts and addresses, sends them, and turns the
 * replies into tax rates, cart totals, transaction records and tax-category data. Public entry
 * points wrap their work in HandleFunctionAsync, which checks that an API token is set, tags the
 * call with a request type in the shared _requestType field, and turns any exception into an error
 * string. Inside, RequestAsync sends JSON through TaxJarHttpClient and logs each exchange. Orders
 * and carts become OrderLine lists; the subtotal discount and sales tax are split across those
 * lines, which then feed either a tax request or a transaction request. Nexus regions, product tax
 * codes and computed rates are kept in the static cache, while transaction and refund identifiers,
 * tax codes and exemption types live in generic attributes on orders, customers, roles and tax
 * categories.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Tax.TaxJar.Api;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Logger;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Tax.TaxJar.Services;

/// <summary>
/// Communicates with TaxJar and produces calculation, validation, cache and source-sync results.
/// </summary>
public class TaxJarManager
{
    #region Constructor

    /// <summary>
    /// Creates a new TaxJar manager.
    /// </summary>
    /// <param name="taxJarSettings">TaxJar settings.</param>
    /// <param name="addressService">Address service.</param>
    /// <param name="checkoutAttributeParser">Checkout attribute parser.</param>
    /// <param name="countryService">Country service.</param>
    /// <param name="customerService">Customer service.</param>
    /// <param name="genericAttributeService">Generic attribute service.</param>
    /// <param name="logger">Nop logger.</param>
    /// <param name="orderService">Order service.</param>
    /// <param name="orderTotalCalculationService">Order total calculation service.</param>
    /// <param name="paymentService">Payment service.</param>
    /// <param name="productService">Product service.</param>
    /// <param name="genericAttributeRepository">Generic attribute repository.</param>
    /// <param name="productRepository">Product repository.</param>
    /// <param name="shoppingCartService">Shopping cart service.</param>
    /// <param name="stateProvinceService">State or province service.</param>
    /// <param name="staticCacheManager">Static cache manager.</param>
    /// <param name="taxCategoryService">Tax category service.</param>
    /// <param name="workContext">Work context.</param>
    /// <param name="shippingSettings">Shipping settings.</param>
    /// <param name="taxSettings">Tax settings.</param>
    /// <param name="taxJarHttpClient">Raw TaxJar HTTP client.</param>
    /// <param name="taxTransactionLogService">TaxJar transaction log service.</param>
    /// <param name="zendatraLogger">TaxJar debug logger.</param>
    public TaxJarManager(TaxJarSettings taxJarSettings,
        IAddressService addressService,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
        ICountryService countryService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILogger logger,
        IOrderService orderService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IPaymentService paymentService,
        IProductService productService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<Product> productRepository,
        IShoppingCartService shoppingCartService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        ITaxCategoryService taxCategoryService,
        IWorkContext workContext,
        ShippingSettings shippingSettings,
        TaxSettings taxSettings,
        TaxJarHttpClient taxJarHttpClient,
        TaxTransactionLogService taxTransactionLogService,
        ZENDATRALogger zendatraLogger)
    {
        // Every dependency is only stored here; nothing is requested from TaxJar until a method is
        // called.
        _taxJarSettings = taxJarSettings;
        _addressService = addressService;
        _checkoutAttributeParser = checkoutAttributeParser;
        _countryService = countryService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _logger = logger;
        _orderService = orderService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentService = paymentService;
        _productService = productService;
        _genericAttributeRepository = genericAttributeRepository;
        _productRepository = productRepository;
        _shoppingCartService = shoppingCartService;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _taxCategoryService = taxCategoryService;
        _workContext = workContext;
        _shippingSettings = shippingSettings;
        _taxSettings = taxSettings;
        _taxJarHttpClient = taxJarHttpClient;
        _taxTransactionLogService = taxTransactionLogService;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Normalized TaxJar address.
    /// </summary>
    /// <param name="Country">Two-letter country code.</param>
    /// <param name="Zip">ZIP or postal code.</param>
    /// <param name="State">Two-letter state or province code.</param>
    /// <param name="City">City.</param>
    /// <param name="Street">Street address.</param>
    protected record TaxJarAddress(string Country, string Zip, string State, string City, string Street);

    /// <summary>
    /// Line item used for calculation and transaction reporting.
    /// </summary>
    protected class OrderLine
    {
        /// <summary>
        /// Gets or sets the line item identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Gets or sets the amount excluding tax.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Gets or sets the discount.
        /// </summary>
        public decimal Discount { get; set; }

        /// <summary>
        /// Gets or sets the tax amount.
        /// </summary>
        public decimal SalesTax { get; set; }

        /// <summary>
        /// Gets or sets the TaxJar product tax code.
        /// </summary>
        public string ProductTaxCode { get; set; }

        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        public string ProductIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the user-specific description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the order's discount can reduce this line.
        /// </summary>
        public bool Discountable { get; set; }

        /// <summary>
        /// Gets the unit price.
        /// </summary>
        public decimal UnitPrice => Quantity > 0 ? Math.Round(Amount / Quantity, 4) : Amount;

        /// <summary>
        /// Gets the taxable amount.
        /// </summary>
        public decimal TaxableAmount => Amount - Discount;

        /// <summary>
        /// Gets a value indicating whether the line is tax exempt.
        /// </summary>
        public bool IsExempt => string.Equals(ProductTaxCode, TaxJarDefaults.ExemptProductTaxCode, StringComparison.Ordinal);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Used only by GetRequestHash: null properties are left out of the JSON, so a request hash
    /// depends only on the values that are set. RequestAsync serializes with default settings
    /// instead.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// Matches each character outside letters, digits, underscore and hyphen; GetOrderTransactionId
    /// replaces every match with a hyphen to build a transaction identifier.
    /// </summary>
    private static readonly Regex _nonTransactionIdCharacters = new("[^A-Za-z0-9_-]", RegexOptions.Compiled);

    protected readonly TaxJarSettings _taxJarSettings;
    protected readonly IAddressService _addressService;
    protected readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
    protected readonly ICountryService _countryService;
    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILogger _logger;
    protected readonly IOrderService _orderService;
    protected readonly IOrderTotalCalculationService _orderTotalCalculationService;
    protected readonly IPaymentService _paymentService;
    protected readonly IProductService _productService;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IShoppingCartService _shoppingCartService;
    protected readonly IStateProvinceService _stateProvinceService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly IWorkContext _workContext;
    protected readonly ShippingSettings _shippingSettings;
    protected readonly TaxSettings _taxSettings;
    protected readonly TaxJarHttpClient _taxJarHttpClient;
    protected readonly TaxTransactionLogService _taxTransactionLogService;
    protected readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Request type of the call in progress; HandleFunctionAsync sets it and restores the previous
    /// value afterwards, and LogRequestAsync stamps it on each log entry. As instance state it is
    /// shared by every call made through the same manager.
    /// </summary>
    protected TaxRequestType _requestType;

    #endregion

    #region Validation and general helpers

    /// <summary>
    /// The plugin counts as configured once the API token has at least one non-whitespace
    /// character; HandleFunctionAsync refuses to run any work otherwise.
    /// </summary>
    protected bool IsConfigured() => !string.IsNullOrWhiteSpace(_taxJarSettings.ApiToken);

    protected async Task LogDebugAsync(string message)
    {
        // Debug messages reach ZENDATRALogger only when showDebugInfo is set; otherwise they are
        // dropped silently.
        if (_taxJarSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    protected async Task LogRequestAsync(HttpMethod method, string url, string requestBody, int statusCode, string responseBody)
    {
        // The full request and response bodies go to the debug log first, whatever EnableLogging
        // says, so debug output appears even when database logging is off.
        await LogDebugAsync($"TaxJar [{_requestType}] {method} {url} - status code: {statusCode}{Environment.NewLine}Request: {requestBody}{Environment.NewLine}Response: {responseBody}");

        // Database logging is opt-in; without EnableLogging only the debug message above is
        // written.
        if (!_taxJarSettings.EnableLogging)
            return;

        try
        {
            // The current customer is stored with the entry, or 0 when there is none.
            var customer = await _workContext.GetCurrentCustomerAsync();
            await _taxTransactionLogService.InsertTaxTransactionLogAsync(new TaxTransactionLog
            {
                RequestTypeId = (int)_requestType,
                StatusCode = statusCode,
                Url = $"{method} {url}",
                RequestMessage = requestBody,
                ResponseMessage = responseBody,
                CustomerId = customer?.Id ?? 0,
                CreatedDateUtc = DateTime.UtcNow
            });
        }
        catch (Exception exception)
        {
            // A failure to store the entry is swallowed and only reported to the debug log, so a
            // logging problem does not surface as an error of the tax call that produced it.
            await LogDebugAsync("TaxJar failed to save log: " + exception.Message);
        }
    }

    protected async Task<TResponse> RequestAsync<TResponse>(HttpMethod method, string path, object request = null)
        where TResponse : class
    {
        // GET and DELETE calls pass no request and send a null body; otherwise the object is
        // serialized with Json.NET default settings, unlike the hash in GetRequestHash.
        var requestBody = request == null ? null : JsonConvert.SerializeObject(request);
        // The full URL is used only for logging; SendAsync receives the relative path.
        var url = _taxJarHttpClient.GetUrl(path);

        int statusCode;
        bool isSuccess;
        string responseBody;
        try
        {
            (statusCode, isSuccess, responseBody) = await _taxJarHttpClient.SendAsync(method, path, requestBody);
        }
        catch (TaskCanceledException exception)
        {
            // A TaskCanceledException is treated as a timeout: the exchange is logged with status
            // 0 and the exception message as the response, then rethrown as a NopException that
            // keeps the original as inner exception.
            await LogRequestAsync(method, url, requestBody, 0, exception.Message);
            throw new NopException(
                $"TaxJar request timed out after {TaxJarDefaults.RequestTimeout} seconds.",
                exception);
        }
        catch (HttpRequestException exception)
        {
            // Transport failures are logged the same way with status 0 before being rethrown.
            await LogRequestAsync(method, url, requestBody, 0, exception.Message);
            throw new NopException($"TaxJar request failed: {exception.Message}", exception);
        }

        // Every exchange that got a status back is logged, successful or not, before that status
        // is inspected.
        await LogRequestAsync(method, url, requestBody, statusCode, responseBody);

        // A non-success status becomes a TaxJarApiException carrying the status code, TaxJar's
        // error text and a detail; SyncOrderTransactionAsync and DeleteOrderTransactionAsync catch
        // it selectively by its IsAlreadyExists and IsNotFound flags.
        if (!isSuccess)
        {
            ErrorResponse error = null;
            try
            {
                // A missing body is parsed as an empty string instead of null.
                error = JsonConvert.DeserializeObject<ErrorResponse>(responseBody ?? string.Empty);
            }
            catch (JsonException)
            {
                // Non-JSON error bodies are exposed through the raw HTTP exception.
            }

            // Detail falls back to the raw response body when the parsed error has none or the
            // body was not JSON, so an HTML or plain-text error still reaches the exception
            // message.
            throw new TaxJarApiException(statusCode, error?.Error, !string.IsNullOrEmpty(error?.Detail) ? error.Detail : responseBody);
        }

        // A successful status with an empty body is still an error, because every caller expects a
        // response object.
        if (string.IsNullOrEmpty(responseBody))
            throw new NopException("TaxJar returned an empty response.");

        // A body that deserializes to null, such as the JSON literal null, is reported the same
        // way as an empty one.
        return JsonConvert.DeserializeObject<TResponse>(responseBody) ?? throw new NopException("TaxJar returned an empty response.");
    }

    protected async Task<(TResult Result, string Error)> HandleFunctionAsync<TResult>(TaxRequestType requestType,
        Func<Task<TResult>> function, bool logErrors = true)
    {
        // The caller's request type is saved so nested calls, such as GetCategoriesAsync running
        // inside ImportCategoriesAsync, log under their own type and hand the outer type back in
        // the finally block.
        var outerRequestType = _requestType;
        _requestType = requestType;

        try
        {
            // The token check runs inside the try, so a missing token comes back as an error
            // string like any other failure instead of being thrown.
            if (!IsConfigured())
                throw new NopException("TaxJar API token is not configured.");

            return (await function(), null);
        }
        catch (Exception exception)
        {
            // Every failure is written to the debug log with its request type, whether or not
            // logErrors is set.
            await LogDebugAsync($"{TaxJarDefaults.SystemName} [{requestType}] failed: {exception.Message}");

            // CheckConnectionAsync and CalculateTestTaxAsync pass logErrors false, keeping their
            // failures out of the Nop system log; the message is still returned to them.
            if (logErrors)
            {
                await _logger.ErrorAsync(
                    $"{TaxJarDefaults.SystemName} failed: {exception.Message}",
                    exception,
                    await _workContext.GetCurrentCustomerAsync());
            }

            // On failure the result is the type's default (null for references, 0 or false for
            // values), so callers must check the error string rather than the result.
            return (default, exception.Message);
        }
        finally
        {
            // The previous request type is restored on success and failure alike.
            _requestType = outerRequestType;
        }
    }

    /// <summary>
    /// Splits a settings string on TaxJarDefaults.CodeSeparators, trims and upper-cases each piece,
    /// and drops empties and duplicates. Null or blank input gives an empty set, which
    /// CheckAddressAllowedAsync reads as no restriction.
    /// </summary>
    protected static HashSet<string> ParseCodes(string value) =>
        (value ?? string.Empty)
        .Split(TaxJarDefaults.CodeSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(code => code.ToUpperInvariant())
        .ToHashSet();

    /// <summary>
    /// Null and whitespace-only both become null, so later checks need to test only one case;
    /// anything else is trimmed.
    /// </summary>
    protected static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    protected async Task<TaxJarAddress> MapAddressAsync(Address address)
    {
        // A null address maps to null, which GetAddressError reports as a missing country.
        if (address == null)
            return null;

        // Country and state are looked up from the address's IDs; either may be absent, leaving
        // that field null.
        var country = await _countryService.GetCountryByAddressAsync(address);
        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

        // Country and state codes are upper-cased so comparisons and requests use one case; ZIP,
        // city and street are only trimmed.
        return new TaxJarAddress(
            Clean(country?.TwoLetterIsoCode)?.ToUpperInvariant(),
            Clean(address.ZipPostalCode),
            Clean(state?.Abbreviation)?.ToUpperInvariant(),
            Clean(address.City),
            Clean(address.Address1));
    }

    protected static string GetAddressError(TaxJarAddress address)
    {
        // Rules run in order and the first failure is returned: a country is always required, a
        // ZIP only for US, and a state for US and CA. Example: a CA address with a postal code but
        // no province fails the state check; a DE address with only a country passes.
        if (string.IsNullOrEmpty(address?.Country))
            return "Tax address country is required.";

        var isUs = address.Country.Equals("US", StringComparison.OrdinalIgnoreCase);
        var isCa = address.Country.Equals("CA", StringComparison.OrdinalIgnoreCase);

        if (isUs && string.IsNullOrEmpty(address.Zip))
            return "Tax address ZIP or postal code is required for US and Canada.";

        if ((isUs || isCa) && string.IsNullOrEmpty(address.State))
            return "Tax address state or province is required for US and Canada.";

        return null;
    }

    protected static void CheckAddressDetails(TaxJarAddress address)
    {
        // Throwing form of GetAddressError, used where an incomplete destination must stop request
        // building; the message becomes the error string returned by HandleFunctionAsync.
        var error = GetAddressError(address);
        if (!string.IsNullOrEmpty(error))
            throw new NopException(error);
    }

    protected async Task<bool> IsTaxAddressCompleteAsync(Address address)
    {
        // An address without a country ID is rejected before any lookup; a CountryId of 0 counts
        // as unset.
        if (address == null || address.CountryId is null or 0)
            return false;

        var taxJarAddress = await MapAddressAsync(address);
        return GetAddressError(taxJarAddress) == null;
    }

    protected async Task<TaxJarAddress> GetOriginAddressAsync()
    {
        // The origin comes from whichever source the TaxOriginAddressType setting selects.
        var originAddress = await MapAddressAsync(await GetTaxOriginAddressAsync());

        // An incomplete origin is dropped rather than reported, so requests go out with empty from
        // fields instead of failing.
        return GetAddressError(originAddress) == null ? originAddress : null;
    }

    protected async Task<(Address Address, string Source)> GetTaxAddressAsync(Order order)
    {
        // Pickup-in-store orders use the pickup address first; if it cannot be loaded, the
        // shipping address is tried, then billing. Example: an order with PickupInStore set but no
        // PickupAddressId falls through to its shipping address.
        if (order.PickupInStore && order.PickupAddressId.HasValue)
        {
            var address = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
            if (address != null)
                return (address, TaxJarDefaults.PickupAddressSource);
        }

        if (order.ShippingAddressId.HasValue)
        {
            var address = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
            if (address != null)
                return (address, TaxJarDefaults.ShippingAddressSource);
        }

        // Billing is the last resort and is returned even if the lookup yields null; callers then
        // fail the allow-list check or the address checks.
        return (await _addressService.GetAddressByIdAsync(order.BillingAddressId), TaxJarDefaults.BillingAddressSource);
    }

    protected async Task<List<OrderLine>> GetOrderLinesAsync(Order order, IList<OrderItem> orderItems, bool forEstimate = false)
    {
        var lines = new List<OrderLine>();

        foreach (var orderItem in orderItems)
        {
            // A deleted product yields null: the line still goes out, with the product ID as
            // identifier, an empty description and a tax code from category 0, which is null.
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            var sku = product != null ? await _productService.FormatSkuAsync(product, orderItem.AttributesXml) : null;
            // Product-level exemption wins over any tax-category code, so an exempt product is
            // sent with the exempt code.
            var taxCode = product?.IsTaxExempt ?? false
                ? TaxJarDefaults.ExemptProductTaxCode
                : await GetProductTaxCodeAsync(product?.TaxCategoryId ?? 0);

            // PriceExclTax is the total for all units; OrderLine.UnitPrice divides it back, so
            // quantity 3 at 10.00 gives a unit price of 3.3333. The identifier is the formatted
            // SKU, or the product ID when the SKU is blank, cut to 255 characters.
            lines.Add(new OrderLine
            {
                Quantity = orderItem.Quantity,
                Amount = orderItem.PriceExclTax,
                ProductTaxCode = taxCode,
                ProductIdentifier = CommonHelper.EnsureMaximumLength(!string.IsNullOrWhiteSpace(sku)
                    ? sku.Trim()
                    : orderItem.ProductId.ToString(CultureInfo.InvariantCulture), 255),
                Description = CommonHelper.EnsureMaximumLength(product?.Name, 255),
                Discountable = true
            });
        }

        // Checkout attribute values with a positive price adjustment become separate quantity-1
        // lines taxed by the attribute's own tax category; zero and negative adjustments are
        // skipped.
        if (!string.IsNullOrEmpty(order.CheckoutAttributesXml))
        {
            await foreach (var (attribute, values) in _checkoutAttributeParser.ParseAttributeValues(order.CheckoutAttributesXml))
            {
                await foreach (var value in values)
                {
                    if (value.PriceAdjustment <= decimal.Zero)
                        continue;

                    lines.Add(new OrderLine
                    {
                        Quantity = 1,
                        Amount = value.PriceAdjustment,
                        ProductTaxCode = attribute.IsTaxExempt
                            ? TaxJarDefaults.ExemptProductTaxCode
                            : await GetProductTaxCodeAsync(attribute.TaxCategoryId),
                        ProductIdentifier = CommonHelper.EnsureMaximumLength(attribute.Name + ": " + value.Name, 255),
                        Description = CommonHelper.EnsureMaximumLength(attribute.Name + ": " + value.Name + " (included in the order total)", 255),
                        Discountable = true
                    });
                }
            }
        }

        // A positive payment fee is always reported on transactions, but estimates include it only
        // when Nop treats the fee as taxable.
        if (order.PaymentMethodAdditionalFeeExclTax > decimal.Zero &&
            (!forEstimate || _taxSettings.PaymentMethodAdditionalFeeIsTaxable))
        {
            // Taxable fee: the code from Nop's fee tax class, falling back to the plugin's
            // PaymentFeeTaxCode when that class has none. Non-taxable fee: the exempt code.
            var taxCode = _taxSettings.PaymentMethodAdditionalFeeIsTaxable
                ? await GetProductTaxCodeAsync(_taxSettings.PaymentMethodAdditionalFeeTaxClassId) is { Length: > 0 } nopTaxCode ? nopTaxCode : Clean(_taxJarSettings.PaymentFeeTaxCode)
                : TaxJarDefaults.ExemptProductTaxCode;

            // Discountable is not set here, so the fee line stays false and takes no share of the
            // subtotal discount below.
            lines.Add(new OrderLine
            {
                Quantity = 1,
                Amount = order.PaymentMethodAdditionalFeeExclTax,
                ProductTaxCode = taxCode,
                ProductIdentifier = CommonHelper.EnsureMaximumLength(Clean(order.PaymentMethodSystemName) ?? "Payment fee", 255),
                Description = "Payment method fee (included in the discount allocation)"
            });
        }

        // The order's subtotal discount is spread only over discountable lines, which leaves out
        // the payment fee line.
        AllocateDiscount(lines.Where(line => line.Discountable).ToList(), order.OrderSubTotalDiscountExclTax);

        // IDs are assigned last, numbered from 1 in list order, so item, attribute and fee lines
        // carry sequential IDs shared by the tax request and the transaction.
        for (var i = 0; i < lines.Count; i++)
            lines[i].Id = (i + 1).ToString(CultureInfo.InvariantCulture);

        return lines;
    }

    protected static void AllocateDiscount(IList<OrderLine> lines, decimal discount)
    {
        // The discount is rounded to cents first; no discount, or no positive amount to spread it
        // over, leaves every line untouched.
        discount = Math.Round(discount, 2);
        var positiveAmount = lines.Where(line => line.Amount > decimal.Zero).Sum(line => line.Amount);
        if (discount <= decimal.Zero || positiveAmount <= decimal.Zero)
            return;

        // A discount larger than the positive total is capped at that total.
        discount = Math.Min(discount, positiveAmount);
        var remaining = discount;
        // Lines with zero or negative amounts receive no share.
        var positiveLines = lines.Where(line => line.Amount > decimal.Zero).ToList();
        for (var i = 0; i < positiveLines.Count; i++)
        {
            var line = positiveLines[i];
            // Every line but the last gets its cent-rounded share, and the last takes what is
            // left, so the shares add up exactly to the discount. Example: amounts 60 and 40 with
            // discount 10 give 6.00 and 4.00; lines of 33.33, 33.33 and 33.34 give 3.33, 3.33 and
            // 3.34.
            var allocation = i == positiveLines.Count - 1
                ? remaining
                : Math.Round(discount * line.Amount / positiveAmount, 2, MidpointRounding.AwayFromZero);
            // Each share is clamped between zero and the line amount, and remaining drops by the
            // clamped value actually applied.
            line.Discount = Math.Min(Math.Max(allocation, decimal.Zero), line.Amount);
            remaining -= line.Discount;
        }
    }

    protected static void AllocateSalesTax(IList<OrderLine> lines, decimal salesTax)
    {
        // Only non-exempt lines with a positive amount after discount take tax, weighted by that
        // amount.
        var taxableLines = lines.Where(line => !line.IsExempt && line.TaxableAmount > decimal.Zero).ToList();
        var taxableAmount = taxableLines.Sum(line => line.TaxableAmount);
        if (salesTax <= decimal.Zero || taxableAmount <= decimal.Zero)
            return;

        var remaining = salesTax;
        for (var i = 0; i < taxableLines.Count; i++)
        {
            // Same last-line remainder scheme as AllocateDiscount, so the line taxes sum to
            // salesTax. Example: taxable amounts 60 and 40 with tax 8.25 give 4.95 and 3.30.
            var allocation = i == taxableLines.Count - 1
                ? remaining
                : Math.Round(salesTax * taxableLines[i].TaxableAmount / taxableAmount, 2, MidpointRounding.AwayFromZero);
            taxableLines[i].SalesTax = allocation;
            remaining -= allocation;
        }
    }

    /// <summary>
    /// Estimates drop shipping when Nop does not tax it; transactions always send it. Negative
    /// shipping becomes zero, and the result is rounded to cents.
    /// </summary>
    protected decimal GetShippingAmount(Order order, bool forEstimate) =>
        Math.Round(Math.Max(forEstimate && !_taxSettings.ShippingIsTaxable ? decimal.Zero : order.OrderShippingExclTax, decimal.Zero), 2);

    protected async Task<TaxRequest> PrepareTaxRequestAsync(Address address, IList<OrderLine> lines, decimal shipping, string exemptionType)
    {
        // The destination must pass GetAddressError or the build throws; the origin is optional
        // and leaves the from fields null when incomplete.
        var to = await MapAddressAsync(address);
        CheckAddressDetails(to);
        var from = await GetOriginAddressAsync();

        // Amount is the sum of discounted line amounts and leaves out shipping, which travels in
        // its own field; the transaction request adds shipping into its amount instead.
        return new TaxRequest
        {
            FromCountry = from?.Country,
            FromZip = from?.Zip,
            FromState = from?.State,
            FromCity = from?.City,
            FromStreet = from?.Street,
            ToCountry = to.Country,
            ToZip = to.Zip,
            ToState = to.State,
            ToCity = to.City,
            ToStreet = to.Street,
            Amount = Math.Round(lines.Sum(line => line.TaxableAmount), 2),
            Shipping = shipping,
            ExemptionType = exemptionType,
            LineItems = lines.Select(line => new TaxLineItem
            {
                Id = line.Id,
                Quantity = line.Quantity,
                ProductTaxCode = line.ProductTaxCode,
                UnitPrice = line.UnitPrice,
                Discount = Math.Round(line.Discount, 2)
            }).ToList()
        };
    }

    protected static string GetOrderTransactionId(Order order)
    {
        // Characters outside A–Z, a–z, 0–9, underscore and hyphen become hyphens, then leading and
        // trailing hyphens are trimmed. Example: "ORD #12/A" becomes "ORD--12-A". An empty result
        // falls back to the numeric order ID; longer results are cut to 100 characters.
        var transactionId = _nonTransactionIdCharacters.Replace(order.CustomOrderNumber ?? string.Empty, "-").Trim('-');
        return string.IsNullOrEmpty(transactionId)
            ? order.Id.ToString(CultureInfo.InvariantCulture)
            : CommonHelper.EnsureMaximumLength(transactionId, 100);
    }

    protected async Task<TransactionRequest> PrepareOrderTransactionAsync(Order order, Customer customer, Address address, string transactionId)
    {
        var to = await MapAddressAsync(address);
        CheckAddressDetails(to);
        var from = await GetOriginAddressAsync();
        // Lines are built from the stored order items, not from a cart, so a transaction reflects
        // the order as placed.
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        var lines = await GetOrderLinesAsync(order, orderItems);
        // With forEstimate false, shipping and the payment fee are included whatever Nop's
        // taxability settings say.
        var shipping = GetShippingAmount(order, false);
        // Negative order tax is reported as zero.
        var salesTax = Math.Round(Math.Max(order.OrderTax, decimal.Zero), 2);
        var exemptionType = await GetExemptionTypeAsync(customer);
        // For an exempt customer the line items carry no tax, while the header SalesTax below
        // still reports the order's recorded tax.
        AllocateSalesTax(lines, IsExempt(exemptionType) ? decimal.Zero : salesTax);

        // The transaction date is the order's UTC creation date in yyyy/MM/dd form, and Amount
        // includes shipping, unlike PrepareTaxRequestAsync.
        return new TransactionRequest
        {
            TransactionId = transactionId,
            TransactionDate = order.CreatedOnUtc.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
            FromCountry = from?.Country,
            FromZip = from?.Zip,
            FromState = from?.State,
            FromCity = from?.City,
            FromStreet = from?.Street,
            ToCountry = to.Country,
            ToZip = to.Zip,
            ToState = to.State,
            ToCity = to.City,
            ToStreet = to.Street,
            Amount = Math.Round(lines.Sum(line => line.TaxableAmount) + shipping, 2),
            Shipping = shipping,
            SalesTax = salesTax,
            ExemptionType = exemptionType,
            LineItems = lines.Select(line => new TransactionLineItem
            {
                Id = line.Id,
                Quantity = line.Quantity,
                ProductIdentifier = line.ProductIdentifier,
                Description = line.Description,
                ProductTaxCode = line.ProductTaxCode,
                UnitPrice = line.UnitPrice,
                Discount = Math.Round(line.Discount, 2),
                SalesTax = line.SalesTax
            }).ToList()
        };
    }

    #endregion

    #region Test and source synchronization

    /// <summary>
    /// Checks TaxJar connectivity by listing nexus regions.
    /// </summary>
    /// <returns>Regions and error.</returns>
    public async Task<(IList<NexusRegion> Regions, string Error)> CheckConnectionAsync()
    {
        // Everything under the account cache prefix is removed before the call.
        await ClearAccountCacheAsync();

        // With logErrors false, a failed test is returned to the caller and written only to the
        // debug log.
        var (regions, error) = await HandleFunctionAsync(
            TaxRequestType.ConnectionTest,
            async () => (await RequestAsync<NexusRegionsResponse>(HttpMethod.Get, "/nexus/regions"))
                .Regions ?? new List<NexusRegion>(), false);

        // Only a successful result is cached; the key includes the sandbox flag, so sandbox and
        // live regions are kept apart.
        if (string.IsNullOrEmpty(error))
        {
            var key = _staticCacheManager.PrepareKeyForDefaultCache(
                TaxJarDefaults.NexusRegionsCacheKey,
                _taxJarSettings.UseSandbox);
            key.CacheTime = TaxJarDefaults.AccountCacheTime;

            await _staticCacheManager.SetAsync(key, regions.ToList());
        }

        return (regions, error);
    }

    /// <summary>
    /// Gets cached TaxJar nexus regions.
    /// </summary>
    /// <returns>Nexus regions.</returns>
    public async Task<IList<NexusRegion>> GetNexusRegionsAsync()
    {
        // A cache hit returns at once; a cached empty list also counts as a hit.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(TaxJarDefaults.NexusRegionsCacheKey, _taxJarSettings.UseSandbox);
        var regions = await _staticCacheManager.GetAsync<List<NexusRegion>>(key);
        if (regions != null)
            return regions;

        var result = await HandleFunctionAsync(
            TaxRequestType.NexusRegions,
            async () => (await RequestAsync<NexusRegionsResponse>(HttpMethod.Get, "/nexus/regions"))
                .Regions ?? new List<NexusRegion>(), true);
        regions = result.Result;

        // Failures are cached too, as an empty list under FailedAccountCacheTime, so lookups
        // during that time do not call TaxJar again; HasNexusAsync treats that empty list as
        // unknown.
        key.CacheTime = string.IsNullOrEmpty(result.Error)
            ? TaxJarDefaults.AccountCacheTime
            : TaxJarDefaults.FailedAccountCacheTime;
        regions ??= new List<NexusRegion>();
        await _staticCacheManager.SetAsync(key, regions);

        return regions;
    }

    /// <summary>
    /// Gets whether a shipping address is inside a TaxJar nexus region.
    /// </summary>
    /// <param name="address">Address.</param>
    /// <returns>True when nexus region is truly yes, false when truly no, null for unknown.</returns>
    public async Task<bool?> HasNexusAsync(Address address)
    {
        // A null address, an empty region list and an address without a country all give null,
        // meaning unknown rather than outside nexus.
        if (address == null)
            return null;

        var regions = await GetNexusRegionsAsync();
        if (!regions.Any())
            return null;

        var to = await MapAddressAsync(address);
        if (string.IsNullOrEmpty(to?.Country))
            return null;

        // A region with no region code covers its whole country; otherwise the state code must
        // match. Example: regions US-CA and DE match a California address and any German address,
        // but not a Texas one.
        return regions.Any(region => string.Equals(region.CountryCode, to.Country, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrEmpty(region.RegionCode) || string.Equals(region.RegionCode, to.State, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Removes cached TaxJar service information.
    /// </summary>
    public async Task ClearAccountCacheAsync() =>
        await _staticCacheManager.RemoveByPrefixAsync(TaxJarDefaults.AccountCacheKeyPrefix);

    /// <summary>
    /// Gets cached TaxJar product tax codes.
    /// </summary>
    /// <returns>TaxJar product tax codes.</returns>
    public async Task<IList<TaxJarCategory>> GetCategoriesAsync()
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(TaxJarDefaults.CategoriesCacheKey, _taxJarSettings.UseSandbox);
        // Keyed by the sandbox flag, like the nexus region cache.
        key.CacheTime = TaxJarDefaults.AccountCacheTime;
        var categories = await _staticCacheManager.GetAsync<List<TaxJarCategory>>(key);
        if (categories != null)
            return categories;

        (categories, _) = await HandleFunctionAsync(
            TaxRequestType.Categories,
            async () => (await RequestAsync<CategoriesResponse>(HttpMethod.Get, "/categories"))
                .Categories ?? new List<TaxJarCategory>(), true);

        // Only non-empty results are cached, so an empty or failed response is requested again on
        // the next call.
        if (categories?.Any() == true)
            await _staticCacheManager.SetAsync(key, categories);

        // Never null; a failure yields an empty list.
        return categories ?? new List<TaxJarCategory>();
    }

    #endregion

    #region Tax mapping and source tax synchronization

    /// <summary>
    /// Gets the TaxJar product tax code configured on a tax category.
    /// </summary>
    /// <param name="taxCategory">Tax category.</param>
    /// <returns>Product tax code, or null when exemption is not configured.</returns>
    public async Task<string> GetProductTaxCodeAsync(TaxCategory taxCategory)
    {
        if (taxCategory == null)
            return null;

        // A code saved on the category by SaveProductTaxCodeAsync or the import wins over the
        // category name.
        var savedCode = Clean(await _genericAttributeService.GetAttributeAsync<string>(
            taxCategory,
            TaxJarDefaults.ProductTaxCodeAttribute));
        if (!string.IsNullOrEmpty(savedCode))
            return savedCode;

        // Fallback: a category whose trimmed name is made only of ASCII digits is taken as the
        // code itself. Example: a category named "12345" yields "12345", while "Clothing" yields
        // null.
        var name = Clean(taxCategory.Name);
        return name != null && name.All(char.IsAsciiDigit) ? name : null;
    }

    /// <summary>
    /// Gets the TaxJar product tax code configured on a tax category.
    /// </summary>
    /// <param name="taxCategoryId">Tax category identifier.</param>
    /// <returns>Product tax code, or null when exemption is not configured.</returns>
    public async Task<string> GetProductTaxCodeAsync(int taxCategoryId)
    {
        // Zero and negative IDs mean no category and return null without a lookup; an unknown ID
        // also ends in null.
        if (taxCategoryId <= 0)
            return null;

        var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(taxCategoryId);

        return await GetProductTaxCodeAsync(taxCategory);
    }

    /// <summary>
    /// Saves the TaxJar product tax code for a tax category.
    /// </summary>
    /// <param name="taxCategory">Tax category.</param>
    /// <param name="productTaxCode">Product tax code.</param>
    public async Task SaveProductTaxCodeAsync(TaxCategory taxCategory, string productTaxCode)
    {
        // The code is trimmed and cut to 25 characters; blank input is saved as null.
        await _genericAttributeService.SaveAttributeAsync(
            taxCategory,
            TaxJarDefaults.ProductTaxCodeAttribute,
            CommonHelper.EnsureMaximumLength(Clean(productTaxCode), 25));
    }

    /// <summary>
    /// Imports missing TaxJar products tax codes as Nop tax categories.
    /// </summary>
    /// <returns>The number of imported products tax codes.</returns>
    public async Task<int?> ImportCategoriesAsync()
    {
        // The whole import runs inside one HandleFunctionAsync call, so a failure part-way returns
        // null while categories already inserted stay in place.
        var (importedNumber, _) = await HandleFunctionAsync(
            TaxRequestType.Categories,
            async () =>
            {
                var categories = await GetCategoriesAsync();
                // No TaxJar categories, including a failed fetch that GetCategoriesAsync turned
                // into an empty list, returns null rather than 0.
                if (!categories.Any())
                    return null;

            // Names and codes are compared case-insensitively; a TaxJar category is skipped if
            // either its name or its code is already present.
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var existingCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var existing in await _taxCategoryService.GetAllTaxCategoriesAsync())
            {
                var existingName = Clean(existing.Name);
                if (existingName != null)
                    existingNames.Add(existingName);

                var existingCode = await GetProductTaxCodeAsync(existing);
                if (existingCode != null)
                    existingCodes.Add(existingCode);
            }

                var importedNumber = 0;
                foreach (var category in categories)
                {
                var name = Clean(category.Name);
                var code = Clean(category.ProductTaxCode);
                // Categories without a name or a code are skipped.
                if (name != null && code != null && !existingNames.Contains(name) && !existingCodes.Contains(code))
                {
                    // Names are cut to 400 characters on insert, while the existence check above
                    // uses the full name.
                    var taxCategory = new TaxCategory { Name = CommonHelper.EnsureMaximumLength(name, 400) };
                    await _taxCategoryService.InsertTaxCategoryAsync(taxCategory);
                    await SaveProductTaxCodeAsync(taxCategory, code);

                    var description = Clean(category.Description);
                    if (description != null)
                    {
                        await _genericAttributeService.SaveAttributeAsync(
                            taxCategory,
                            TaxJarDefaults.CategoryDescriptionAttribute,
                            description);
                    }

                    // The imported flag is what DeleteImportedCategoriesAsync looks for;
                    // categories without it are left alone there.
                    await _genericAttributeService.SaveAttributeAsync(
                        taxCategory,
                        TaxJarDefaults.CategoryImportedAttribute,
                        true);

                    // The new name and code join the sets, so a name or code repeated in the
                    // TaxJar list is imported only once.
                    existingNames.Add(name);
                    existingCodes.Add(code);
                    importedNumber++;
                    }
                }

                return (int?)importedNumber;
            });

        return importedNumber;
    }

    /// <summary>
    /// Deletes imported tax categories which are not used by products.
    /// </summary>
    /// <returns>Deleted and skipped counts.</returns>
    public async Task<(int Deleted, int Skipped)?> DeleteImportedCategoriesAsync()
    {
        var (result, _) = await HandleFunctionAsync(
            TaxRequestType.Categories,
            async () =>
            {
                // Imported categories are found through their imported generic attribute, not by
                // name.
                var importedIds = await _genericAttributeRepository.Table
                    .Where(attribute => attribute.KeyGroup == nameof(TaxCategory) &&
                        attribute.Key == TaxJarDefaults.CategoryImportedAttribute)
                    .Select(attribute => attribute.EntityId)
                    .Distinct()
                    .ToListAsync();

                // Nothing imported returns (0, 0) without querying products.
                if (!importedIds.Any())
                    return ((int Deleted, int Skipped)?)(0, 0);

                // A category still assigned to any product is kept; Skipped is the count of these.
                var usedIds = await _productRepository.Table
                    .Where(product => importedIds.Contains(product.TaxCategoryId))
                    .Select(product => product.TaxCategoryId)
                    .Distinct()
                    .ToListAsync();

                var deletedIds = new List<int>();
                // Each unused ID counts as deleted even when its category no longer exists, so its
                // leftover attributes are removed below.
                foreach (var id in importedIds.Except(usedIds))
                {
                    var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(id);
                    if (taxCategory != null)
                        await _taxCategoryService.DeleteTaxCategoryAsync(taxCategory);

                    deletedIds.Add(id);
                }

                // Only the plugin's three attributes on the deleted categories are removed, in one
                // repository call.
                if (deletedIds.Any())
                {
                    await _genericAttributeRepository.DeleteAsync(attribute => deletedIds.Contains(attribute.EntityId) &&
                        attribute.KeyGroup == nameof(TaxCategory) &&
                        (attribute.Key == TaxJarDefaults.ProductTaxCodeAttribute ||
                        attribute.Key == TaxJarDefaults.CategoryDescriptionAttribute ||
                        attribute.Key == TaxJarDefaults.CategoryImportedAttribute));
                }

                return ((int Deleted, int Skipped)?)(deletedIds.Count, usedIds.Count);
            });

        return result;
    }

    /// <summary>
    /// Deletes generic attributes used by the plugin from Nop-owned entities.
    /// </summary>
    public async Task DeleteAttributesAsync()
    {
        // && binds tighter than ||, so this removes the exemption-type attribute from every entity
        // type, plus the three tax-category attributes from tax categories only; order transaction
        // and refund ID attributes are kept.
        await _genericAttributeRepository.DeleteAsync(attribute => attribute.Key == TaxJarDefaults.ExemptionTypeAttribute ||
            attribute.KeyGroup == nameof(TaxCategory) &&
            (attribute.Key == TaxJarDefaults.ProductTaxCodeAttribute ||
            attribute.Key == TaxJarDefaults.CategoryDescriptionAttribute ||
            attribute.Key == TaxJarDefaults.CategoryImportedAttribute));
    }

    /// <summary>
    /// Gets the configured Nop tax origin address.
    /// </summary>
    /// <param name="addressType">Optional address type override.</param>
    /// <returns>Tax origin address.</returns>
    public async Task<Address> GetTaxOriginAddressAsync(TaxOriginAddressType? addressType = null) =>
        (addressType ?? _taxJarSettings.TaxOriginAddressType) switch
        {
            TaxOriginAddressType.ShippingOrigin =>
                await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId),
            TaxOriginAddressType.DefaultTaxAddress =>
                await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId),
            _ => null
        };

    /// <summary>
    /// Gets missing origin address fields.
    /// </summary>
    /// <param name="address">Address.</param>
    /// <returns>Missing field labels.</returns>
    public async Task<IList<string>> GetMissingOriginAddressFieldsAsync(Address address)
    {
        var missingFields = new List<string>();
        // A null address returns an empty list, the same as a complete one, so callers must check
        // for null themselves.
        if (address == null)
            return missingFields;

        var country = await _countryService.GetCountryByAddressAsync(address);
        if (country == null)
        {
            missingFields.Add("Country");
        }
        else
        {
            // A state is demanded only when the country has states defined in Nop.
            var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id);
            if (states?.Any() == true && await _stateProvinceService.GetStateProvinceByAddressAsync(address) == null)
                missingFields.Add("State or province");
        }

        if (string.IsNullOrWhiteSpace(address.City))
            missingFields.Add("City");

        if (string.IsNullOrWhiteSpace(address.Address1))
            missingFields.Add("Address");

        if (string.IsNullOrWhiteSpace(address.ZipPostalCode))
            missingFields.Add("ZIP or postal code");

        return missingFields;
    }

    /// <summary>
    /// Gets whether an exemption type should be treated as exempt.
    /// </summary>
    /// <param name="exemptionType">Exemption type.</param>
    /// <returns>True when exempt.</returns>
    public static bool IsExempt(string exemptionType) =>
        !string.IsNullOrEmpty(exemptionType) && !exemptionType.Equals(TaxJarDefaults.NonExemptType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the TaxJar exemption type for a customer.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <returns>Exemption type.</returns>
    public async Task<string> GetExemptionTypeAsync(Customer customer)
    {
        // No customer means no exemption.
        if (customer == null)
            return null;

        // Roles are loaded once and used both for the attribute fallback and for the tax-exempt
        // flag check below.
        var customerRoles = await _customerService.GetCustomerRolesAsync(customer);

        var exemptionType = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            TaxJarDefaults.ExemptionTypeAttribute);
        // The customer's own attribute wins; otherwise the first role, in the order returned, with
        // a non-empty value is used.
        if (string.IsNullOrEmpty(exemptionType))
        {
            exemptionType = await customerRoles.SelectAwait(async customerRole =>
                await _genericAttributeService.GetAttributeAsync<string>(customerRole,
                    TaxJarDefaults.ExemptionTypeAttribute))
                .FirstOrDefaultAsync(type => !string.IsNullOrEmpty(type));
        }

        // Nop's tax-exempt flag on the customer or on any role forces DefaultExemptType unless an
        // exempting type is already set. Example: a tax-exempt customer with no attribute, or one
        // set to NonExemptType, gets DefaultExemptType; one set to another type keeps it.
        if ((customer.IsTaxExempt || customerRoles.Any(role => role.TaxExempt)) && !IsExempt(exemptionType))
            return TaxJarDefaults.DefaultExemptType;

        return Clean(exemptionType);
    }

    #endregion

    #region Hosted-service helpers

    /// <summary>
    /// Gets the address that Nop will use to evaluate tax for the current checkout state.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="cart">Optional shopping cart.</param>
    /// <returns>Tax address context.</returns>
    public async Task<TaxTotalContext> GetTaxAddressContextAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart = null)
    {
        // Without a supplied cart, the customer's shopping cart for the store is loaded.
        cart ??= await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);

        var context = new TaxTotalContext
        {
            RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
        };

        var billingAddress = customer.BillingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value)
            : null;
        var shippingAddress = customer.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value)
            : null;
        // The selected pickup point is read only when the store allows pickup in store.
        var pickupPoint = _shippingSettings.AllowPickupInStore
            ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
            : null;
        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

        context.PickupPointSelected = pickupPoint != null;
        context.ShippingMethodSelected = !string.IsNullOrEmpty(shippingOption?.Name);

        // Shippable carts are taxed at the pickup point or the shipping address; carts that need
        // no shipping are taxed at the billing address.
        if (context.RequiresShipping)
        {
            if (pickupPoint != null)
            {
                // The pickup point carries only codes, so country and state are resolved to IDs;
                // unknown codes leave them null, and the address then fails the completeness
                // check.
                var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(pickupPoint.CountryCode);
                var state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(
                    pickupPoint.StateAbbreviation, country?.Id);
                context.AddressSource = TaxJarDefaults.PickupAddressSource;
                // This Address is built in memory, is not saved here and has no ID.
                context.TaxAddress = new Address
                {
                    Address1 = pickupPoint.Address,
                    City = pickupPoint.City,
                    County = pickupPoint.County,
                    CountryId = country?.Id,
                    StateProvinceId = state?.Id,
                    ZipPostalCode = pickupPoint.ZipPostalCode,
                    CreatedOnUtc = DateTime.UtcNow
                };
            }
            else
            {
                context.AddressSource = TaxJarDefaults.ShippingAddressSource;
                context.TaxAddress = shippingAddress;
            }
        }
        else
        {
            context.AddressSource = TaxJarDefaults.BillingAddressSource;
            context.TaxAddress = billingAddress;
        }

        // A null or incomplete tax address leaves IsTaxAddressEntered false.
        context.IsTaxAddressEntered = await IsTaxAddressCompleteAsync(context.TaxAddress);
        // Checkout is complete when the tax address passes, a billing address exists and, for
        // shippable carts, a shipping method or pickup point is chosen.
        context.IsCheckoutDataComplete = context.IsTaxAddressEntered &&
            billingAddress != null &&
            (!context.RequiresShipping || context.ShippingMethodSelected || context.PickupPointSelected);

        return context;
    }

    /// <summary>
    /// Calculates tax for a fixed taxable test item.
    /// </summary>
    /// <param name="address">Destination address.</param>
    /// <returns>Tax result or error.</returns>
    public async Task<(TaxResult TaxResult, string Error)> CalculateTestTaxAsync(Address address) =>
        await HandleFunctionAsync(TaxRequestType.TestCalculation, async () =>
        {
            // A single 100.00 line with no tax code, no shipping and no exemption; logErrors is
            // false, so failures go only to the debug log and the caller.
            var lines = new List<OrderLine> { new()
            {
                Id = "1",
                Quantity = 1,
                Amount = 100
            } };
            var model = await PrepareTaxRequestAsync(address, lines, decimal.Zero, null);
            return (await RequestAsync<TaxResponse>(HttpMethod.Post, "/taxes", model)).Tax
                ?? throw new NopException("TaxJar did not return calculated tax.");
        }, false);

    #endregion

    #region Nop tax provider and source sync

    /// <summary>
    /// Checks whether the shipping address is allowed by settings.
    /// </summary>
    /// <param name="address">Address to check.</param>
    /// <returns>Allowed status and explanation.</returns>
    public async Task<(bool Allowed, string Message)> CheckAddressAllowedAsync(Address address)
    {
        // The lists are parsed on every call; an empty list means no restriction of that kind.
        var allowCountries = ParseCodes(_taxJarSettings.AllowCountryCodes);
        var allowStates = ParseCodes(_taxJarSettings.AllowStateProvinceCodes);
        var denyStates = ParseCodes(_taxJarSettings.DenyStateProvinceCodes);

        // With no lists set, every address passes, even a null one.
        if (!allowCountries.Any() && !allowStates.Any() && !denyStates.Any())
            return (true, "All shipping destinations are allowed.");

        var settings = $"Allowed countries: {string.Join(", ", allowCountries)}. " +
            $"Allowed states: {string.Join(", ", allowStates)}. Denied states: {string.Join(", ", denyStates)}.";

        // Once any list is set, a missing address is refused.
        if (address == null)
            return (false, $"The shipping address is required. {settings}");

        var country = await _countryService.GetCountryByAddressAsync(address);
        // Both the two- and three-letter ISO codes are kept, so settings may use either form.
        var countryCodes = new[] { country?.TwoLetterIsoCode, country?.ThreeLetterIsoCode }
            .Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code.Trim().ToUpperInvariant()).ToList();

        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        var stateCodes = new List<string>();
        if (!string.IsNullOrWhiteSpace(state?.Abbreviation))
        {
            var abbreviation = state.Abbreviation.Trim().ToUpperInvariant();
            stateCodes.Add(abbreviation);
            // State codes are matched bare and prefixed with each country code. Example: a state
            // ON in country CA/CAN yields ON, CA-ON and CAN-ON, so an allow list of "ON" or
            // "CA-ON" matches.
            stateCodes.AddRange(countryCodes.Select(code => $"{code}-{abbreviation}"));
        }

        // The message echoes the raw IDs, the derived codes and the settings, showing which values
        // the rules were checked against.
        var placeDetails = $"Country {address.CountryId?.ToString() ?? string.Empty} ({string.Join(", ", countryCodes)}), " +
            $"state or province {address.StateProvinceId?.ToString() ?? string.Empty} ({string.Join(", ", stateCodes)}). {settings}";

        // Rules apply in order: country allow list, state allow list, then state deny list, and
        // the first failing rule decides the message. An address without a state matches no state
        // entry, so it fails a non-empty allow list but passes a deny list.
        if (allowCountries.Any() && !countryCodes.Any(allowCountries.Contains))
            return (false, "The shipping country is not allowed. " + placeDetails);

        if (allowStates.Any() && !stateCodes.Any(allowStates.Contains))
            return (false, "The shipping state or province is not allowed. " + placeDetails);

        if (denyStates.Any() && stateCodes.Any(denyStates.Contains))
            return (false, "The shipping state or province is denied. " + placeDetails);

        return (true, placeDetails);
    }

    /// <summary>
    /// Checks whether the shipping address is allowed by settings.
    /// </summary>
    /// <param name="address">Address to check.</param>
    /// <returns>Allowed status.</returns>
    public async Task<bool> IsAddressAllowedAsync(Address address) =>
        (await CheckAddressAllowedAsync(address)).Allowed;

    /// <summary>
    /// Prepares a tax total context for the tax provider.
    /// </summary>
    /// <param name="taxTotalRequest">Nop tax request.</param>
    /// <returns>Provider state.</returns>
    public async Task<TaxTotalContext> PrepareTaxTotalContextAsync(TaxTotalRequest taxTotalRequest) =>
        await GetTaxAddressContextAsync(taxTotalRequest.Customer, taxTotalRequest.StoreId, taxTotalRequest.ShoppingCart);

    /// <summary>
    /// Gets a percentage tax rate for a Nop cart subtotal.
    /// </summary>
    /// <param name="taxRateRequest">Nop tax rate request.</param>
    /// <param name="context">Provider state.</param>
    /// <returns>Tax rate, error and log message.</returns>
    public async Task<(decimal TaxRate, string Error, string LogMessage)> GetTaxRateAsync(TaxRateRequest taxRateRequest, TaxTotalContext context)
    {
        // Checks run in order: allow lists, nexus, then either the address-only rate or the
        // per-category calculation. A refusal returns rate 0 with no error and a log message.
        if (!await IsAddressAllowedAsync(context.TaxAddress))
            return (decimal.Zero, null, "Address is not allowed for tax calculation.");

        // Only a definite false skips; an unknown nexus result (null) still calculates.
        if (_taxJarSettings.SkipNonNexusRegions && await HasNexusAsync(context.TaxAddress) == false)
            return (decimal.Zero, null, "The shipping address is outside configured nexus regions (or not supporting).");

        if (_taxJarSettings.GetTaxRateByAddressOnly)
        {
            // Address-only rates are cached per country, state, ZIP, city and street, shared by
            // all customers and categories, with the cache time taken from settings.
            var addressCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
                TaxJarDefaults.TaxRateByAddressCacheKey,
                context.TaxAddress.CountryId ?? 0,
                context.TaxAddress.StateProvinceId ?? 0,
                context.TaxAddress.ZipPostalCode,
                context.TaxAddress.City,
                context.TaxAddress.Address1);
            addressCacheKey.CacheTime = _taxJarSettings.TaxRateByAddressCacheTime;

            // The factory returns null, so a miss yields null and falls through to the request.
            var cachedAddressRate = await _staticCacheManager.GetAsync<decimal?>(addressCacheKey, () => null);
            if (cachedAddressRate.HasValue)
                return (cachedAddressRate.Value, null, null);

            // Errors are returned without caching, so the next request asks TaxJar again.
            var (freshAddressRate, addressRateError) = await HandleFunctionAsync(
                TaxRequestType.AddressTaxRate,
                () => GetAddressTaxRateAsync(context.TaxAddress));
            if (!string.IsNullOrEmpty(addressRateError))
                return (decimal.Zero, addressRateError, null);

            await _staticCacheManager.SetAsync(addressCacheKey, freshAddressRate);
            return (freshAddressRate ?? decimal.Zero, null, null);
        }

        // Falls back to the current customer when the request names none.
        var customer = taxRateRequest.Customer ?? await _workContext.GetCurrentCustomerAsync();
        var exemptionType = await GetExemptionTypeAsync(customer);
        // Exempt customers get rate 0 without a call, and the exemption type is named in the log
        // message.
        if (IsExempt(exemptionType))
            return (decimal.Zero, null, $"The '{exemptionType}' customer or role is tax exempt.");

        // An explicit tax category in the request wins over the product's.
        var taxCategoryId = taxRateRequest.TaxCategoryId > 0 ? taxRateRequest.TaxCategoryId : taxRateRequest.Product?.TaxCategoryId ?? 0;
        // This cache is keyed by customer and tax category as well as the address, because the
        // exemption and the product tax code both change the rate.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            TaxJarDefaults.TaxRateCacheKey,
            customer,
            taxCategoryId,
            context.TaxAddress.Address1,
            context.TaxAddress.City,
            context.TaxAddress.StateProvinceId ?? 0,
            context.TaxAddress.CountryId ?? 0,
            context.TaxAddress.ZipPostalCode);

        var rate = await _staticCacheManager.GetAsync<decimal?>(cacheKey, () => null);
        if (rate.HasValue)
            return (rate.Value, null, null);

        var (freshRate, error) = await HandleFunctionAsync(
            TaxRequestType.AddressTaxRate,
            async () =>
            {
                // A quantity-1 line of 100.00 makes the amount to collect equal to the percentage
                // rate: 7.25 collected means 7.25%.
                var lines = new List<OrderLine>
                {
                    new()
                    {
                        Id = string.Empty,
                        Quantity = 1,
                        Amount = 100,
                        ProductTaxCode = await GetProductTaxCodeAsync(taxCategoryId)
                    }
                };
                var model = await PrepareTaxRequestAsync(context.TaxAddress, lines, decimal.Zero, exemptionType);
                var response = await RequestAsync<TaxResponse>(HttpMethod.Post, "/taxes", model);
                var tax = response.Tax ?? throw new NopException("TaxJar returned an empty rate response.");

                // The combined rate is preferred for its extra precision only when it agrees with
                // the collected amount within a cent. Example: combined rate 0.08875 and 8.88
                // collected differ by 0.005, so 8.875 is returned; 0 collected returns 0.
                var amountToCollect = tax.AmountToCollect ?? decimal.Zero;
                var combinedTaxRate = tax.Breakdown?.CombinedTaxRate ?? decimal.Zero;
                return amountToCollect > decimal.Zero && combinedTaxRate > decimal.Zero &&
                    Math.Abs((combinedTaxRate * 100) - amountToCollect) <= 0.01m
                        ? combinedTaxRate * 100
                        : amountToCollect;
            });
        // Errors are returned without caching.
        if (!string.IsNullOrEmpty(error))
            return (decimal.Zero, error, null);

        await _staticCacheManager.SetAsync(cacheKey, freshRate);
        return (freshRate, null, null);
    }

    protected async Task<decimal?> GetAddressTaxRateAsync(Address address)
    {
        var taxJarAddress = await MapAddressAsync(address);
        // The usual address checks run first; a ZIP is then required for every country, since the
        // rate endpoint takes it in the path.
        CheckAddressDetails(taxJarAddress);
        if (string.IsNullOrEmpty(taxJarAddress.Zip))
            throw new NopException("ZIP or postal code is required to get a tax rate based on the shipping address only.");

        // Country is always sent; state, city and street are added only when present, each
        // URL-escaped.
        var query = new List<string> { $"country={Uri.EscapeDataString(taxJarAddress.Country)}" };
        if (!string.IsNullOrEmpty(taxJarAddress.State))
            query.Add($"state={Uri.EscapeDataString(taxJarAddress.State)}");
        if (!string.IsNullOrEmpty(taxJarAddress.City))
            query.Add($"city={Uri.EscapeDataString(taxJarAddress.City)}");
        if (!string.IsNullOrEmpty(taxJarAddress.Street))
            query.Add($"street={Uri.EscapeDataString(taxJarAddress.Street)}");

        var response = await RequestAsync<RateResponse>(HttpMethod.Get,
            $"/rates/{Uri.EscapeDataString(taxJarAddress.Zip)}?{string.Join('&', query)}");
        var rate = response.Rate;
        // CombinedRate is used when present, else StandardRate; both absent is an error.
        var taxRate = rate?.CombinedRate ?? rate?.StandardRate
            ?? throw new NopException("TaxJar returned an empty address rate response.");

        // The fractional rate is scaled to a percentage, so 0.0725 becomes 7.25.
        return taxRate * 100;
    }

    /// <summary>
    /// Prepares a TaxJar tax request for the provider cart context.
    /// </summary>
    /// <param name="taxTotalRequest">Nop tax request.</param>
    /// <param name="context">Provider state.</param>
    /// <returns>Tax request and error.</returns>
    public async Task<(TaxRequest Model, string Error)> PrepareTaxTotalModelAsync(TaxTotalRequest taxTotalRequest, TaxTotalContext context = null) =>
        await HandleFunctionAsync(TaxRequestType.CartTax, async () =>
        {
            var customer = taxTotalRequest.Customer;
            var storeId = taxTotalRequest.StoreId;
            var cart = taxTotalRequest.ShoppingCart ?? new List<ShoppingCartItem>();
            // A transient Order built so GetOrderLinesAsync and GetShippingAmount can be reused
            // for a cart; it is not saved here and has no ID.
            var order = new Order
            {
                CustomerId = customer.Id,
                CheckoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.CheckoutAttributes, storeId)
            };

            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            order.ShippingMethod = shippingOption?.Name;
            // Shipping is taken without tax; a null total becomes zero.
            var (shippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
            order.OrderShippingExclTax = shippingTotal ?? decimal.Zero;

            // The payment fee is looked up only when the request asks for it and a payment method
            // is selected.
            if (taxTotalRequest.UsePaymentMethodAdditionalFee)
            {
                order.PaymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
                if (!string.IsNullOrEmpty(order.PaymentMethodSystemName))
                    order.PaymentMethodAdditionalFeeExclTax = await _paymentService.GetAdditionalHandlingFeeAsync(cart, order.PaymentMethodSystemName);
            }

            (order.OrderSubTotalDiscountExclTax, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, false);

            // Each cart item becomes an order item priced at the subtotal returned for it, so
            // PriceExclTax holds a line total as it does for real orders.
            var orderItems = await cart.SelectAwait(async cartItem =>
            {
                var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);
                return new OrderItem
                {
                    AttributesXml = cartItem.AttributesXml,
                    ProductId = cartItem.ProductId,
                    Quantity = cartItem.Quantity,
                    PriceExclTax = subTotal
                };
            }).ToListAsync();

            // A supplied context is reused; otherwise the tax address is resolved from the
            // customer's current checkout state.
            context ??= await GetTaxAddressContextAsync(customer, storeId, cart);

            // forEstimate true applies Nop's taxability settings to the payment fee and to
            // shipping.
            var lines = await GetOrderLinesAsync(order, orderItems, true);
            var exemptionType = await GetExemptionTypeAsync(customer);

            return await PrepareTaxRequestAsync(context.TaxAddress, lines, GetShippingAmount(order, true), exemptionType);
        });

    /// <summary>
    /// Builds a request hash for a tax request.
    /// </summary>
    /// <param name="model">Tax request.</param>
    /// <returns>Request hash.</returns>
    public string GetRequestHash(TaxRequest model)
    {
        // Nulls are omitted, so properties left unset do not affect the hash.
        var serialized = JsonConvert.SerializeObject(model, _jsonSerializerSettings);
        // The UTC date, sandbox flag and API token are mixed in, so the same request hashes
        // differently on another day, in the other environment or with another token.
        var requestText = $"{DateTime.UtcNow:yyyy-MM-dd}|{_taxJarSettings.UseSandbox}|{_taxJarSettings.ApiToken}|{serialized}";

        // The SHA-256 digest is returned as 64 upper-case hexadecimal characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestText)));
    }

    #endregion

    #region Transactions and refunds

    /// <summary>
    /// Calculates cart tax in TaxJar.
    /// </summary>
    /// <param name="model">Tax request.</param>
    /// <returns>Tax result and error.</returns>
    public async Task<(TaxResult TaxResult, string Error)> CalculateTaxTotalAsync(TaxRequest model) =>
        await HandleFunctionAsync(TaxRequestType.CartTax, async () =>
        {
            var tax = (await RequestAsync<TaxResponse>(HttpMethod.Post, "/taxes", model)).Tax;

            // A missing tax object or a null AmountToCollect is an error, so callers can rely on
            // that value being set.
            if (tax?.AmountToCollect == null)
                throw new NopException("TaxJar did not return tax to collect.");

            return tax;
        });

    /// <summary>
    /// Creates a paid order transaction in TaxJar and replaces a previous transaction.
    /// </summary>
    /// <param name="order">Paid order.</param>
    /// <returns>Transaction result and error.</returns>
    public async Task<(TransactionResult TransactionResult, string Error)> SyncOrderTransactionAsync(Order order) =>
        await HandleFunctionAsync(TaxRequestType.OrderTransaction, async () =>
        {
            // The tax address follows the pickup, shipping, billing order; a disallowed address
            // returns null with no error, and nothing is sent.
            var (address, _) = await GetTaxAddressAsync(order);
            if (!await IsAddressAllowedAsync(address))
                return null;

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            // A saved ID means the order was already reported, so its transaction is updated in
            // place.
            var savedTransactionId = await _genericAttributeService.GetAttributeAsync<string>(
                order,
                TaxJarDefaults.OrderTransactionIdAttribute);
            // A saved ID is reused as is; only a first sync derives it from the order number.
            var transactionId = !string.IsNullOrEmpty(savedTransactionId) ? savedTransactionId : GetOrderTransactionId(order);
            var request = await PrepareOrderTransactionAsync(order, customer, address, transactionId);
            OrderTransactionResponse response;
            if (!string.IsNullOrEmpty(savedTransactionId))
            {
                response = await RequestAsync<OrderTransactionResponse>(HttpMethod.Put,
                    "/transactions/orders/" + transactionId, request);
            }
            else
            {
                // If TaxJar already has a transaction with this ID, the create falls back to an
                // update, so a transaction present in TaxJar but not recorded on the order is
                // overwritten.
                try
                {
                    response = await RequestAsync<OrderTransactionResponse>(HttpMethod.Post, "/transactions/orders", request);
                }
                catch (TaxJarApiException exception) when (exception.IsAlreadyExists)
                {
                    response = await RequestAsync<OrderTransactionResponse>(HttpMethod.Put,
                        "/transactions/orders/" + transactionId, request);
                }

                // The ID is saved only after the create or fallback update returns, so a failed
                // request leaves no saved ID and the next sync tries to create again.
                await _genericAttributeService.SaveAttributeAsync(order, TaxJarDefaults.OrderTransactionIdAttribute, transactionId);
            }

            return response.Order;
        });

    /// <summary>
    /// Creates a full or proportional TaxJar refund transaction for a paid Nop order.
    /// </summary>
    /// <param name="order">Paid order.</param>
    /// <param name="amountToRefund">Amount to refund, including Nop order tax.</param>
    /// <returns>Refund transaction result and error.</returns>
    public async Task<(TransactionResult TransactionResult, string Error)> RefundOrderTransactionAsync(Order order, decimal amountToRefund)
    {
        var orderTransactionId = await _genericAttributeService.GetAttributeAsync<string>(
            order,
            TaxJarDefaults.OrderTransactionIdAttribute);

        // Without a saved order transaction there is nothing to refund against; this is logged to
        // debug only and returns no result and no error, outside HandleFunctionAsync.
        if (string.IsNullOrEmpty(orderTransactionId))
        {
            await LogDebugAsync($"TaxJar refund was skipped for Order #{order.Id} '{order.CustomOrderNumber}'. " +
                "The order transaction ID is missing.");
            return (null, null);
        }

        return await HandleFunctionAsync(TaxRequestType.Refund, async () =>
        {
            // The order transaction is rebuilt from the current order to copy its addresses,
            // amounts and lines; nothing is sent for it.
            var (address, _) = await GetTaxAddressAsync(order);
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            var request = await PrepareOrderTransactionAsync(order, customer, address, orderTransactionId);
            // The refund ID appends a UTC timestamp down to milliseconds to the order transaction
            // ID, so several refunds of one order get distinct IDs.
            var refundId = CommonHelper.EnsureMaximumLength(
                $"{orderTransactionId}-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                255);

            // TransactionReferenceId links the refund to the order transaction, and the refund is
            // dated today rather than on the order date.
            var refundRequest = new TransactionRequest
            {
                TransactionId = refundId,
                TransactionReferenceId = orderTransactionId,
                TransactionDate = DateTime.UtcNow.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
                FromCountry = request.FromCountry,
                FromZip = request.FromZip,
                FromState = request.FromState,
                FromCity = request.FromCity,
                FromStreet = request.FromStreet,
                ToCountry = request.ToCountry,
                ToZip = request.ToZip,
                ToState = request.ToState,
                ToCity = request.ToCity,
                ToStreet = request.ToStreet,
                ExemptionType = request.ExemptionType
            };

            // Refunding the whole total or more, or an order without a positive total, reverses
            // everything: header amounts and each line's unit price, discount and tax are negated,
            // while quantities stay positive.
            if (amountToRefund >= order.OrderTotal || order.OrderTotal <= decimal.Zero)
            {
                refundRequest.Amount = -request.Amount;
                refundRequest.Shipping = -request.Shipping;
                refundRequest.SalesTax = -request.SalesTax;
                refundRequest.LineItems = request.LineItems.Select(line => new TransactionLineItem
                {
                    Id = line.Id,
                    Quantity = line.Quantity,
                    ProductIdentifier = line.ProductIdentifier,
                    Description = line.Description,
                    ProductTaxCode = line.ProductTaxCode,
                    UnitPrice = -line.UnitPrice,
                    Discount = -line.Discount,
                    SalesTax = -line.SalesTax
                }).ToList();
            }
            else
            {
                // Partial refunds scale the header amounts by the refunded share of the order
                // total and send no line items. Example: 50 refunded of a 200 total gives ratio
                // 0.25, so amount 180 and tax 15 become -45.00 and -3.75.
                var refundRatio = amountToRefund / order.OrderTotal;
                refundRequest.Amount = -Math.Round(request.Amount * refundRatio, 2, MidpointRounding.AwayFromZero);
                refundRequest.Shipping = -Math.Round(request.Shipping * refundRatio, 2, MidpointRounding.AwayFromZero);
                refundRequest.SalesTax = -Math.Round(request.SalesTax * refundRatio, 2, MidpointRounding.AwayFromZero);
            }

            var response = await RequestAsync<RefundTransactionResponse>(HttpMethod.Post, "/transactions/refunds", refundRequest);
            // Refund IDs accumulate as a comma-separated list, which DeleteOrderTransactionAsync
            // splits to delete each one.
            var existingRefundIds = await _genericAttributeService.GetAttributeAsync<string>(order, TaxJarDefaults.OrderRefundIdsAttribute);
            await _genericAttributeService.SaveAttributeAsync(order,
                TaxJarDefaults.OrderRefundIdsAttribute,
                string.IsNullOrEmpty(existingRefundIds) ? refundId : existingRefundIds + "," + refundId);

            return response.Refund;
        });
    }

    /// <summary>
    /// Deletes the order transaction and refund transactions from TaxJar.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="requestType">Log request type.</param>
    /// <returns>Success and error.</returns>
    public async Task<(bool Success, string Error)> DeleteOrderTransactionAsync(Order order, TaxRequestType requestType)
    {
        var orderTransactionId = await _genericAttributeService.GetAttributeAsync<string>(
            order,
            TaxJarDefaults.OrderTransactionIdAttribute);

        // No saved ID returns (false, null): nothing to delete and no error.
        if (string.IsNullOrEmpty(orderTransactionId))
        {
            await LogDebugAsync($"[{requestType}] skipped Order #{order.Id} '{order.CustomOrderNumber}'. " +
                "The order transaction ID is missing.");
            return (false, null);
        }

        return await HandleFunctionAsync(requestType, async () =>
        {
            // Refund IDs are split on commas with blanks dropped; none saved gives an empty list.
            var refundIds = (await _genericAttributeService.GetAttributeAsync<string>(
                order,
                TaxJarDefaults.OrderRefundIdsAttribute) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Refunds are deleted before the order transaction they reference.
            foreach (var refundId in refundIds)
            {
                try
                {
                    await RequestAsync<RefundTransactionResponse>(HttpMethod.Delete,
                        "/transactions/refunds/" + refundId);
                }
                catch (TaxJarApiException exception) when (exception.IsNotFound)
                {
                    // The refund transaction was not found, but for us the result is the same as deleted one.
                }
            }

            try
            {
                await RequestAsync<OrderTransactionResponse>(HttpMethod.Delete,
                    "/transactions/orders/" + orderTransactionId);
            }
            catch (TaxJarApiException exception) when (exception.IsNotFound)
            {
                // The order transaction was not found, but for us the result is the same as deleted one.
            }

            // Both attributes are cleared only after every delete succeeded or was not found; any
            // other API error stops before this point and leaves them in place for a later
            // attempt.
            await _genericAttributeService.SaveAttributeAsync<string>(order, TaxJarDefaults.OrderTransactionIdAttribute, null);
            await _genericAttributeService.SaveAttributeAsync<string>(order, TaxJarDefaults.OrderRefundIdsAttribute, null);

            // On failure HandleFunctionAsync returns false together with the error message.
            return true;
        });
    }

    #endregion
}
