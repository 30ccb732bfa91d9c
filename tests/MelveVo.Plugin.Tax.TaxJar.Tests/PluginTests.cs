/*
 * Tests the licence check, the tax category pages, the customer exemption-type widget and the
 * plugin's install, uninstall and update, mostly by requesting the host's admin pages with
 * Host.Web or Host.PostAsync. State is then read back through a Scope. In the seeded state, the
 * licence server refuses this store, so the tax endpoints answer with the Blocked text. Because
 * every test shares one host, tests that change data undo it in a finally block. Examples are the
 * exemption attribute, the Lollipop product and the raw setting and attribute tables.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Tax.TaxJar.Tests;

/// <summary>
/// The licence and its check in force, tax categories, the exemption-type widget, the plugin's
/// install, uninstall and update and its configuration link, mostly through the host's own pages.
/// </summary>
[Collection("host")]
public class PluginTests(Host host)
{
    /// <summary>
    /// The full message the tax endpoints and the system warnings page are expected to contain: the
    /// reason calculation is blocked, followed by the licence server's refusal.
    /// </summary>
    private const string Blocked = "TaxJar tax calculation is blocked: the trial period has ended. " +
        "refused: The licence server refused the request: no licence is granted for this serial number and store.";

    /// <summary>
    /// While the licence check refuses, both the rate and total endpoints answer with the block
    /// message. Marking an order paid reports nothing, and no transaction id is saved on the order.
    /// </summary>
    [Fact]
    public async Task LicenceCheck_InForce_ProviderAnswersWithItsMessage_PaidOrderNotReported()
    {
        Assert.Contains(Blocked, await host.Web.GetStringAsync("/tax/rate?customerId=2&productId=1"));
        Assert.Contains(Blocked, await host.Web.GetStringAsync("/tax/total?customerId=2"));

        Nop.Core.Domain.Orders.Order order;
        using (var s = new Scope(host))
            order = await s.OrderAsync();
        await host.Web.PostAsync($"/Admin/Orders/{order.Id}/paid", null);

        Assert.Null(await host.ReportedAsync(order.CustomOrderNumber));
        using (var s = new Scope(host))
            Assert.Null(await s.AttributeAsync(order, TaxJarDefaults.OrderTransactionIdAttribute));
    }

    [Fact]
    public async Task Licence_SystemWarning_SerialReRegistered_TrialRefused()
    {
        // The system warning must show the plugin's key followed by the block message.
        Assert.Contains("CopyrightRemovalKey: MelveVo.Tax.TaxJar " + Blocked, await host.Web.GetStringAsync("/Admin/SystemWarnings"));

        // The serial number is posted with spaces around it, and the saved setting must be trimmed
        // to "SN-1". PostConfigurationAsync puts the earlier settings back afterwards.
        var (page, saved) = await host.PostConfigurationAsync(("save", ""), ("ApiToken", "test-token"), ("EnableLogging", "true"),
            ("TaxOriginAddressTypeId", "1"), ("SerialNumber", " SN-1 "));
        Assert.Equal("SN-1", saved.SerialNumber);
        Assert.Contains("TaxJar tax calculation is blocked: the licence has expired or is not valid for this store.", page);

        // One client is kept on purpose. Each read of host.Web creates a new client with its own
        // cookies, and the refusal notice left by ExtendTrial only shows on the next page
        // requested with the same cookies.
        var web = host.Web;
        Assert.Equal("/Admin/TaxJar/Configure", (await web.GetAsync("/Admin/TaxJarSettings/ExtendTrial")).Headers.Location.OriginalString);
        Assert.Contains("The licence server refused the request: no trial period is granted.", await web.GetStringAsync("/Admin/TaxJar/Configure"));
    }

    [Fact]
    public async Task TaxCategoriesPage_WithProductTaxCodes()
    {
        Assert.Contains("<option value=\"81100\">Books (81100)</option>", await host.Web.GetStringAsync("/Admin/Tax/Categories"));

        // Posting to the categories page with a page length answers the grid's JSON. Books must
        // carry its product tax code and a description made from its name and TaxJar's text.
        var grid = JsonNode.Parse(await host.PostAsync("/Admin/Tax/Categories", ("length", "15")))["data"].AsArray();
        var books = grid.Single(category => (string)category["name"] == "Books");
        Assert.Equal(("81100", "Books (Books, printed.)"), ((string)books["productTaxCode"], (string)books["description"]));
    }

    [Fact]
    public async Task TaxCategory_AddedUpdatedDeleted_WithItsCode()
    {
        const string Controller = "/Admin/TaxJarTaxCategory/";
        // Looks up a tax category by name in a fresh scope. It returns its id and product tax
        // code, or default when no category has that name.
        async Task<(string Name, string Code)> CategoryAsync(string name)
        {
            using var s = new Scope(host);
            var category = (await s.Get<ITaxCategoryService>().GetAllTaxCategoriesAsync()).SingleOrDefault(category => category.Name == name);
            return category == null ? default : (category.Id.ToString(), await s.Manager.GetProductTaxCodeAsync(category));
        }

        // Categories are added, updated and deleted through the plugin's own controller. The
        // product tax code must follow each change.
        await host.PostAsync(Controller + "TaxCategoryAdd", ("Name", "Sweets"), ("ProductTaxCode", "40010"));
        var (id, code) = await CategoryAsync("Sweets");
        Assert.Equal("40010", code);

        await host.PostAsync(Controller + "TaxCategoryUpdate", ("Id", id), ("Name", "Sweet drinks"), ("ProductTaxCode", "40050"));
        Assert.Equal((id, "40050"), await CategoryAsync("Sweet drinks"));

        await host.PostAsync(Controller + "CategoryDelete", ("id", id));
        Assert.Equal(default, await CategoryAsync("Sweet drinks"));
        using var scope = new Scope(host);
        // An entity with just the id is enough here, because the attribute lookup uses the
        // entity's id and type. After deletion, the category's product tax code attribute must be
        // gone as well.
        Assert.Null(await scope.AttributeAsync(new TaxCategory { Id = int.Parse(id) }, TaxJarDefaults.ProductTaxCodeAttribute));
    }

    [Fact]
    public async Task TaxJarCategories_Imported_UnusedImportedDeleted()
    {
        //TaxJar's ten less the four whose codes the seeded categories have
        Assert.Contains("6 TaxJar categories have been imported.", await host.PostAsync("/Admin/Tax/Categories", ("importCategories", "")));

        // A product is put on the imported Candy category so that deleting the imported categories
        // has one in use that it must keep.
        var lollipop = new Product { Name = "Lollipop" };
        using (var s = new Scope(host))
        {
            var candy = (await s.Get<ITaxCategoryService>().GetAllTaxCategoriesAsync()).Single(category => category.Name == "Candy");
            Assert.Equal("40010", await s.Manager.GetProductTaxCodeAsync(candy));
            lollipop.TaxCategoryId = candy.Id;
            await s.Get<IRepository<Product>>().InsertAsync(lollipop);
        }

        try
        {
            // Of the 6 imported categories, the 5 unused ones are deleted and Candy is kept
            // because of the Lollipop product.
            var page = await host.PostAsync("/Admin/Tax/Categories", ("deleteImportedCategories", ""));
            Assert.Contains("5 imported unused tax categories have been deleted.", page);
            Assert.Contains("1 imported tax categories are used by products and have been kept.", page);
        }
        finally
        {
            // The product is removed first so that the second delete also clears the kept Candy
            // category. This leaves no imported categories for later tests.
            using (var s = new Scope(host))
                await s.Get<IRepository<Product>>().DeleteAsync(lollipop);
            await host.PostAsync("/Admin/Tax/Categories", ("deleteImportedCategories", ""));
        }
    }

    [Fact]
    public async Task ExemptionTypeWidget_ShownAndSaved_ExemptCustomerPaysNoTax()
    {
        // The exemption-type field must appear on both the role edit page and the customer edit
        // page.
        Assert.Contains("name=\"ZENDATRATaxJarExemptionType\"", await host.Web.GetStringAsync("/Admin/CustomerRole/Edit/3"));
        Assert.Contains("<option value=\"wholesale\">wholesale</option>", await host.Web.GetStringAsync("/Admin/Customer/Edit/3"));

        // Posts the customer edit form for customer 3 with the given exemption type.
        Task Submit(string type) => host.PostAsync("/Admin/Customer/Edit/3", ("Id", "3"), ("Email", "mary@example.com"), (TaxJarDefaults.ExemptionTypeAttribute, type));
        await Submit("wholesale");
        try
        {
            using var s = new Scope(host);
            var mary = await s.Get<ICustomerService>().GetCustomerByIdAsync(3);
            // With "wholesale" saved for the customer, the rate must be 0 with an exemption
            // message and no error.
            Assert.Equal((0m, null, "The 'wholesale' customer or role is tax exempt."), await s.Manager.GetTaxRateAsync(
                new TaxRateRequest { Customer = mary, TaxCategoryId = 1 }, await s.Manager.GetTaxAddressContextAsync(mary, 1)));
        }
        finally
        {
            // The form is submitted again so the exemption does not last beyond this test.
            await Submit("0");
        }
    }

    [Fact]
    public async Task Plugin_UpdatedAtStart_Uninstalled_Installed()
    {
        // The raw data store is snapshotted before uninstall and install rewrite it. The settings
        // are copied as value tuples, while the attribute list keeps the entities themselves.
        var store = host.App.Services.GetRequiredService<NopDataStore>();
        var settingRows = store.Table<Setting>().Select(row => (row.Id, row.Name, row.Value)).ToList();
        var attributes = store.Table<GenericAttribute>().ToList();
        // Collects the plugin state in a fresh scope: the API token, settings version, whether the
        // plugin is active as tax provider and as widget, a localized resource, and category 1's
        // product tax code.
        async Task<(string Token, int Version, bool Active, bool Widget, string Resource, string Code)> StateAsync()
        {
            using var s = new Scope(host);
            var settings = await s.Get<ISettingService>().LoadSettingAsync<TaxJarSettings>();
            return (settings.ApiToken, settings.Version, await s.Get<ITaxPluginManager>().IsPluginActiveAsync(TaxJarDefaults.SystemName),
                (await s.Get<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(TaxJarDefaults.SystemName),
                await s.Get<ILocalizationService>().GetResourceAsync("ZENDATRA.TaxJar.Common.All"),
                await s.Get<IGenericAttributeService>().GetAttributeAsync<string>(new TaxCategory { Id = 1 }, TaxJarDefaults.ProductTaxCodeAttribute));
        }

        try
        {
            //seeded as version 0.99 with settings version 99: updated when the host started
            Assert.Equal(("test-token", 100, true, true, "All", "81100"), await StateAsync());

            // Exemption types are saved on customer 5 and role 3 so the test can check that
            // uninstalling removes them.
            await host.PostAsync("/Admin/Customer/Edit/5", ("Id", "5"), ("Email", "anne@example.com"), (TaxJarDefaults.ExemptionTypeAttribute, "marketplace"));
            await host.PostAsync("/Admin/CustomerRole/Edit/3", ("Id", "3"), ("Name", "Wholesalers"), (TaxJarDefaults.ExemptionTypeAttribute, "wholesale"));
            await host.PostAsync("/Admin/Plugins/Uninstall", ("systemName", TaxJarDefaults.SystemName));
            // After uninstall the settings are gone (null token, version 0), and the plugin is
            // neither the active provider nor an active widget. The resource lookup returns its
            // own key because the resource was deleted, and the product tax code is gone.
            Assert.Equal((null, 0, false, false, "ZENDATRA.TaxJar.Common.All", null), await StateAsync());
            Assert.False(store.HasTable("TaxTransactionLog"));
            using (var s = new Scope(host))
            {
                Assert.Null(await s.AttributeAsync(new Customer { Id = 5 }, TaxJarDefaults.ExemptionTypeAttribute));
                Assert.Null(await s.AttributeAsync(new CustomerRole { Id = 3 }, TaxJarDefaults.ExemptionTypeAttribute));
            }

            await host.PostAsync("/Admin/Plugins/Install", ("systemName", TaxJarDefaults.SystemName));
            // Install brings back an empty token, version 100, the widget and the resource. The
            // plugin is not made the active tax provider, and category 1's product tax code is not
            // restored.
            Assert.Equal(("", 100, false, true, "All", null), await StateAsync());
            Assert.True(store.HasTable("TaxTransactionLog"));
        }
        finally
        {
            // The snapshots are written back into the tables, each under a lock on its table's
            // list. This undoes what uninstall and install changed for the tests that follow.
            lock (store.Table<Setting>())
            {
                store.Table<Setting>().Clear();
                store.Table<Setting>().AddRange(settingRows.Select(row => new Setting { Id = row.Id, Name = row.Name, Value = row.Value }));
            }

            lock (store.Table<GenericAttribute>())
            {
                store.Table<GenericAttribute>().Clear();
                store.Table<GenericAttribute>().AddRange(attributes);
            }
        }
    }

    [Fact]
    public async Task PluginList_LinksToConfigurationPage() =>
        Assert.Contains("<a href=\"/Admin/TaxJar/Configure\">Configure</a>", await host.Web.GetStringAsync("/Admin/Plugins"));
}
