/*
 * Tests tax rates, cart totals, tax addresses, allow and deny lists, nexus, exemption types and
 * the caching of rates, mostly by calling TaxJarManager directly inside a Scope. The helpers build
 * requests the way the provider does: a TaxRateRequest for store 1 together with the address
 * context from GetTaxAddressContextAsync, or a TaxTotalRequest over the customer's seeded cart.
 * Whether a rate came from the API or from a cache is judged by counting address-rate log entries
 * since a moment with Scope.LoggedAsync. Settings changed here are changed only on the objects
 * this scope resolves.
 */
using MelveVo.Plugin.Tax.TaxJar.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Tax.TaxJar.Tests;

/// <summary>
/// Tax rates and cart totals, the customer's cached rates cleared on a change, from behind the licence check, and the rules they rest on.
/// Seeded: origin San Francisco; customers 2 Los Angeles (10 %), 3 New York (8.875 %), 4 Austin TX (no nexus),
/// 5 Vancouver BC, 6 Berlin, 8 without address; tax categories 1 books 81100, 2 apparel 20010, 3 food 40030.
/// </summary>
[Collection("host")]
public class TaxTests(Host host)
{
    private static Task<Customer> CustomerAsync(Scope s, int id) => s.Get<ICustomerService>().GetCustomerByIdAsync(id);

    /// <summary>
    /// Asks the manager for a rate in the same order the provider does: the customer's tax address
    /// context first, then the rate for the tax category. The result holds the rate, the log
    /// message and the error.
    /// </summary>
    private static async Task<(decimal TaxRate, string LogMessage, string Error)> RateAsync(Scope s, Customer customer, int taxCategoryId) =>
        await s.Manager.GetTaxRateAsync(new TaxRateRequest { Customer = customer, TaxCategoryId = taxCategoryId, CurrentStoreId = 1 },
            await s.Manager.GetTaxAddressContextAsync(customer, 1));

    private static async Task<(decimal TaxRate, string LogMessage, string Error)> RateAsync(Scope s, int customerId, int taxCategoryId) =>
        await RateAsync(s, await CustomerAsync(s, customerId), taxCategoryId);

    /// <summary>
    /// Builds a total request over customer 2's seeded shopping cart in store 1, including the
    /// payment method fee.
    /// </summary>
    private static async Task<TaxTotalRequest> CartAsync(Scope s, int customerId)
    {
        var customer = await CustomerAsync(s, customerId);
        return new TaxTotalRequest
        {
            Customer = customer, StoreId = 1, UsePaymentMethodAdditionalFee = true,
            ShoppingCart = await s.Get<IShoppingCartService>().GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, 1)
        };
    }

    [Fact]
    public async Task TaxRate_ForProductCategoryAndCustomerAddress()
    {
        using var s = new Scope(host);
        // Los Angeles books at 10 %, with no log message and no error.
        Assert.Equal((10m, null, null), await RateAsync(s, 2, 1));
    }

    [Fact]
    public async Task TaxTotal_ForCartWithCheckoutAttributeAndShipping()
    {
        using var s = new Scope(host);
        var request = await CartAsync(s, 2);
        // The context is prepared first and passed to the model step, and the total is calculated
        // from the model. Books 40.00, the T-shirt 25.00 and gift wrapping 5.00 come to 70.00,
        // which gives 7.00 at 10 %.
        var (model, error) = await s.Manager.PrepareTaxTotalModelAsync(request, await s.Manager.PrepareTaxTotalContextAsync(request));
        Assert.Null(error);
        var (tax, _) = await s.Manager.CalculateTaxTotalAsync(model);

        //2 books 40.00, a T-shirt 25.00 and gift wrapping 5.00 at 10 %; California does not tax the 7.50 shipping
        Assert.Equal((7.50m, 7.00m), (model.Shipping, tax.AmountToCollect));
    }

    [Fact]
    public async Task CustomerChange_ClearsThatCustomersCachedRates()
    {
        using var s = new Scope(host);
        // Everything logged before this moment is left out of the count.
        var since = DateTime.UtcNow;
        var john = await CustomerAsync(s, 2);
        var customers = s.Get<IRepository<Customer>>();
        async Task<int> RequestsAfterRate()
        {
            await RateAsync(s, john, 1);
            return await s.LoggedAsync(TaxRequestType.AddressTaxRate, since);
        }

        // The first rate is asked from the API and logged; the second comes from the cache, so the
        // count stays at 1.
        Assert.Equal(1, await RequestsAfterRate());
        Assert.Equal(1, await RequestsAfterRate());
        // Updating another customer (3) must leave John's cached rate in place.
        await customers.UpdateAsync(await CustomerAsync(s, 3));
        Assert.Equal(1, await RequestsAfterRate());
        // Updating John himself clears his cached rates, so the next rate is asked again and the
        // count reaches 2.
        await customers.UpdateAsync(john);
        Assert.Equal(2, await RequestsAfterRate());
    }

    [Fact]
    public async Task AddressCompleteness_DependsOnCountry()
    {
        using (var s = new Scope(host))
        {
            async Task<string> Error(Address address) => (await s.Manager.CalculateTestTaxAsync(address)).Error;
            // A missing country fails first. The US needs a ZIP code and Canada needs a province,
            // while the German address with only a city calculates without error.
            Assert.Equal("Tax address country is required.", await Error(new Address()));
            Assert.Equal("Tax address ZIP or postal code is required for US and Canada.", await Error(new Address { CountryId = 1, StateProvinceId = 1 }));
            Assert.Equal("Tax address state or province is required for US and Canada.", await Error(new Address { CountryId = 2, ZipPostalCode = "V6B 1A1" }));
            Assert.Equal(19m, (await s.Manager.CalculateTestTaxAsync(new Address { CountryId = 3, City = "Berlin" })).TaxResult.AmountToCollect);
        }

        //the provider answers 0 without an address, before asking for the licence
        Assert.Contains("\"taxRate\":0,\"errors\":[]", await host.Web.GetStringAsync("/tax/rate?customerId=8&productId=1"));
    }

    [Fact]
    public async Task TaxAddress_PickupOrShippingOrBilling_WaitsForShippingMethod()
    {
        using var s = new Scope(host);
        var karl = await CustomerAsync(s, 6);
        var book = new List<ShoppingCartItem> { new() { CustomerId = 6, StoreId = 1, ProductId = 1, Quantity = 1 } };

        var shipped = await s.Manager.GetTaxAddressContextAsync(await CustomerAsync(s, 2), 1);
        Assert.Equal((TaxJarDefaults.ShippingAddressSource, 2, true), (shipped.AddressSource, shipped.TaxAddress.Id, shipped.IsCheckoutDataComplete));
        var software = await s.Manager.GetTaxAddressContextAsync(karl, 1);
        Assert.Equal((TaxJarDefaults.BillingAddressSource, 6, true), (software.AddressSource, software.TaxAddress.Id, software.IsCheckoutDataComplete));
        var noMethod = await s.Manager.GetTaxAddressContextAsync(karl, 1, book);
        Assert.Equal((TaxJarDefaults.ShippingAddressSource, true, false), (noMethod.AddressSource, noMethod.IsTaxAddressEntered, noMethod.IsCheckoutDataComplete));

        // Pickup is allowed only on this scope's settings object. The saved pickup point then
        // becomes the tax address, resolved to country 1 and state 3 from its codes.
        s.Get<ShippingSettings>().AllowPickupInStore = true;
        var attributes = s.Get<IGenericAttributeService>();
        await attributes.SaveAttributeAsync(karl, NopCustomerDefaults.SelectedPickupPointAttribute,
            new PickupPoint { Address = "400 Pine St", City = "Seattle", StateAbbreviation = "WA", CountryCode = "US", ZipPostalCode = "98101" }, 1);
        try
        {
            var pickup = await s.Manager.GetTaxAddressContextAsync(karl, 1, book);
            Assert.Equal((TaxJarDefaults.PickupAddressSource, 1, 3, true),
                (pickup.AddressSource, pickup.TaxAddress.CountryId, pickup.TaxAddress.StateProvinceId, pickup.IsCheckoutDataComplete));
        }
        finally
        {
            // The pickup point is cleared so Karl's later rates use his own addresses again.
            await attributes.SaveAttributeAsync<PickupPoint>(karl, NopCustomerDefaults.SelectedPickupPointAttribute, null, 1);
        }
    }

    [Fact]
    public async Task AllowAndDenyLists_DecideWhatIsTaxedAndReported()
    {
        using var s = new Scope(host);
        var settings = s.Settings;
        // The three addresses are, in order, California, New York and British Columbia, as the
        // state codes below show.
        async Task<bool[]> Allowed() =>
        [
            await s.Manager.IsAddressAllowedAsync(new Address { CountryId = 1, StateProvinceId = 1 }),
            await s.Manager.IsAddressAllowedAsync(new Address { CountryId = 1, StateProvinceId = 2 }),
            await s.Manager.IsAddressAllowedAsync(new Address { CountryId = 2, StateProvinceId = 5 })
        ];

        Assert.Equal(new[] { true, true, true }, await Allowed());
        // "can" allows only Canada, so country codes are matched without regard to case and may be
        // three letters long.
        settings.AllowCountryCodes = "can";
        Assert.Equal(new[] { false, false, true }, await Allowed());
        settings.AllowCountryCodes = null;
        // A state list separated by semicolons, with or without a country prefix: New York and
        // British Columbia pass, California does not.
        settings.AllowStateProvinceCodes = "US-NY;BC";
        Assert.Equal(new[] { false, true, true }, await Allowed());
        settings.AllowStateProvinceCodes = null;
        // The deny list is matched without regard to case and blocks only New York. A null address
        // is never allowed.
        settings.DenyStateProvinceCodes = "ny";
        Assert.Equal(new[] { true, false, true }, await Allowed());
        Assert.False(await s.Manager.IsAddressAllowedAsync(null));

        // The deny list still blocks New York, so customer 3 gets rate 0 with an error. An order
        // shipped to address 3 is not reported, and the sync returns the default result.
        Assert.Equal((0m, null, "Address is not allowed for tax calculation."), await RateAsync(s, 3, 1));
        var order = await s.OrderAsync();
        order.ShippingAddressId = 3;
        Assert.Equal(default, await s.Manager.SyncOrderTransactionAsync(order));
    }

    [Fact]
    public async Task Nexus_ByStateOrWholeCountry_UnknownWithoutRegions()
    {
        using (var s = new Scope(host))
        {
            async Task<bool?> Nexus(int countryId, int? stateId) =>
                await s.Manager.HasNexusAsync(new Address { CountryId = countryId, StateProvinceId = stateId });

            //California, Texas, Quebec, Germany (a nexus region without a region code)
            Assert.Equal([true, false, false, true], [await Nexus(1, 1), await Nexus(1, 4), await Nexus(2, 6), await Nexus(3, null)]);
            // Customer 4 in Texas has no nexus, so the rate is 0 with the nexus error.
            Assert.Equal((0m, null, "The shipping address is outside configured nexus regions (or not supporting)."), await RateAsync(s, 4, 1));
        }

        // A fresh scope starts with the static cache emptied, so nothing the first scope cached is
        // reused. The wrong token makes the nexus unknown, and the check returns null rather than
        // false.
        using (var s = new Scope(host))
        {
            s.Settings.ApiToken = "wrong-token";
            Assert.Null(await s.Manager.HasNexusAsync(new Address { CountryId = 1, StateProvinceId = 4 }));
        }
    }

    [Fact]
    public async Task ExemptionType_FromCustomerThenRoleThenTaxExemptFlags()
    {
        using var s = new Scope(host);
        var attributes = s.Get<IGenericAttributeService>();
        var wholesalers = await s.Get<ICustomerService>().GetCustomerRoleByIdAsync(3);
        // These customers are never saved; their ids only key the generic attributes.
        var own = new Customer { Id = 901, CustomerRoleIds = [3] };
        await attributes.SaveAttributeAsync(wholesalers, TaxJarDefaults.ExemptionTypeAttribute, "wholesale");
        await attributes.SaveAttributeAsync(own, TaxJarDefaults.ExemptionTypeAttribute, "government");
        try
        {
            Task<string> Type(Customer customer) => s.Manager.GetExemptionTypeAsync(customer);
            // The customer's own type comes first. Without one, the type of role 3 is used even
            // when other roles come first. IsTaxExempt and role 4 both yield "other", and role 2
            // alone yields none.
            Assert.Equal("government", await Type(own));
            Assert.Equal("wholesale", await Type(new Customer { Id = 902, CustomerRoleIds = [2, 3] }));
            Assert.Equal("other", await Type(new Customer { Id = 903, IsTaxExempt = true }));
            Assert.Equal("other", await Type(new Customer { Id = 904, CustomerRoleIds = [4] }));
            Assert.Null(await Type(new Customer { Id = 905, CustomerRoleIds = [2] }));

            await attributes.SaveAttributeAsync(own, TaxJarDefaults.ExemptionTypeAttribute, "non_exempt");
            Assert.Equal("non_exempt", await Type(own));
            // IsTaxExempt wins over the customer's own "non_exempt", giving "other".
            own.IsTaxExempt = true;
            Assert.Equal("other", await Type(own));
        }
        finally
        {
            await attributes.SaveAttributeAsync<string>(wholesalers, TaxJarDefaults.ExemptionTypeAttribute, null);
            await attributes.SaveAttributeAsync<string>(own, TaxJarDefaults.ExemptionTypeAttribute, null);
        }
    }

    [Fact]
    public async Task CartLines_DiscountSharedWithRounding_TaxablePaymentFeeAdded()
    {
        using var s = new Scope(host);
        // The seeded discount is switched on by changing the loaded entity and switched back off
        // in the finally block. The payment fee is made taxable only on this scope's settings.
        var discount = await s.Get<IRepository<Discount>>().GetByIdAsync(1);
        discount.IsActive = true;
        s.Get<TaxSettings>().PaymentMethodAdditionalFeeIsTaxable = true;
        try
        {
            var (model, _) = await s.Manager.PrepareTaxTotalModelAsync(await CartAsync(s, 2));

            //10 % of the 65.00 subtotal shared by books 40.00, T-shirt 25.00 and gift wrapping 5.00 (the rest to the last);
            //the 2.50 payment fee takes none
            Assert.Equal([3.71m, 2.32m, 0.47m, 0m], model.LineItems.Select(line => line.Discount));
            // 10 % of 65.00 is 6.50. Books get 40/70 of it (3.714, rounded to 3.71), the T-shirt
            // 25/70 (2.321, rounded to 2.32), and gift wrapping the remaining 0.47. The amount is
            // 70.00 − 6.50 + 2.50 fee = 66.00.
            Assert.Equal(66.00m, model.Amount);
        }
        finally
        {
            discount.IsActive = false;
        }
    }

    [Fact]
    public async Task Rates_CombinedRateWhenItExplainsTheTax_AddressOnlyRatesCachedPerAddressForTheSetTime()
    {
        using var s = new Scope(host);

        //New York: 8.88 collected on 100.00 is 8.875 % rounded; groceries are exempt there
        Assert.Equal(8.875m, (await RateAsync(s, 3, 1)).TaxRate);
        // Category 3 (food) for the same New York customer gives 0.
        Assert.Equal(0m, (await RateAsync(s, 3, 3)).TaxRate);

        //by address only: Vancouver's GST and PST, Germany's standard rate, Vancouver again from the cache
        s.Settings.GetTaxRateByAddressOnly = true;
        var since = DateTime.UtcNow;
        Assert.Equal([12m, 19m, 12m], [(await RateAsync(s, 5, 3)).TaxRate, (await RateAsync(s, 6, 3)).TaxRate, (await RateAsync(s, 5, 1)).TaxRate]);
        // Three rates but only two API requests, since the second Vancouver rate comes from the
        // cache whatever the category.
        Assert.Equal(2, await s.LoggedAsync(TaxRequestType.AddressTaxRate, since));

        //"0 - no cache": Los Angeles twice is asked twice
        s.Settings.TaxRateByAddressCacheTime = 0;
        await RateAsync(s, 2, 1);
        await RateAsync(s, 2, 1);
        // With the cache time set to 0, both Los Angeles rates are asked from the API, which takes
        // the count from 2 to 4.
        Assert.Equal(4, await s.LoggedAsync(TaxRequestType.AddressTaxRate, since));
    }
}
