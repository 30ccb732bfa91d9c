/*
 * Drives the TaxJar plugin's configuration page through the running host's HTTP client, and
 * reaches its services and settings directly through a Scope. The tests check what the admin sees,
 * what gets saved and what gets logged. All tests in the "host" collection share one Host, so
 * xUnit runs them one at a time. Log checks filter by a start time, by today's date or by a unique
 * marker, so entries from other tests cannot match.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Controllers;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Logger;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace MelveVo.Plugin.Tax.TaxJar.Tests;

/// <summary>
/// The configuration page through the host, as the admin uses it, and the debug log file.
/// </summary>
[Collection("host")]
public class ConfigurationTests(Host host)
{
    private const string Page = "/Admin/TaxJar/Configure";

    [Fact]
    public async Task ConfigurationPage_SettingsLicenceNexusAndLogFilter()
    {
        var page = await host.Web.GetStringAsync(Page);

        Assert.Contains("value=\"test-token\"", page);
        Assert.Contains("<li>BC - British Columbia (CA)</li>  <li>DE - Germany</li>", page);
        Assert.Contains("TaxJar tax calculation is blocked: the trial period has ended.", page);
        Assert.Contains("http://localhost:5000/", page);
        // The log filter's first option, All with value 0, is selected by default; the exact
        // markup, including the line break between options, is matched.
        Assert.Contains("<option selected=\"selected\" value=\"0\">All</option>\n<option value=\"1\">Cart tax</option>", page);
        Assert.DoesNotContain(">Unknown</option>", page);
    }

    [Fact]
    public async Task SaveSettings_Normalized()
    {
        // Values arrive padded and in mixed case and separators: " sandbox-token " is trimmed, and
        // "us;ca  US" is split on the semicolon and spaces, upper-cased and its repeated US
        // dropped, giving "US, CA"; "ny\nwa" becomes "NY, WA".
        var (page, saved) = await host.PostConfigurationAsync(("save", ""), ("ApiToken", " sandbox-token "), ("UseSandbox", "true"),
            ("EnableLogging", "true"), ("TransactionSyncEventId", "9"), ("TaxOriginAddressTypeId", "2"), ("TaxTotalCacheTime", "5"),
            ("PaymentFeeTaxCode", " 51010 "), ("AllowCountryCodes", "us;ca  US"), ("DenyStateProvinceCodes", "ny\nwa"));

        Assert.Contains("The settings have been saved.", page);
        Assert.Equal(("sandbox-token", true, TransactionSyncEvent.Audited, TaxOriginAddressType.DefaultTaxAddress, 5, "51010", "US, CA", "NY, WA"),
            (saved.ApiToken, saved.UseSandbox, saved.TransactionSyncEvent, saved.TaxOriginAddressType, saved.TaxTotalCacheTime,
                saved.PaymentFeeTaxCode, saved.AllowCountryCodes, saved.DenyStateProvinceCodes));
    }

    [Fact]
    public async Task InvalidSettings_RejectedWithTheirMessages_TokenNotSaved()
    {
        // A blank token and negative cache times fail validation. The page shows each message, and
        // the stored settings still hold the seeded test-token and 60, so neither the blank token
        // nor -1 is saved.
        var (page, saved) = await host.PostConfigurationAsync(("save", ""), ("ApiToken", ""), ("EnableLogging", "true"),
            ("TaxOriginAddressTypeId", "1"), ("TaxTotalCacheTime", "-1"), ("TaxRateByAddressCacheTime", "-5"));

        Assert.Contains("The API token is required.", page);
        Assert.Contains("The tax total cache time must be 0 or more.", page);
        Assert.Contains("The tax rate cache time must be 0 or more.", page);
        Assert.Equal(("test-token", 60), (saved.ApiToken, saved.TaxTotalCacheTime));
    }

    [Fact]
    public async Task CheckCredentials_ShowsNexusRegions() =>
        Assert.Contains("The credentials are valid. Nexus regions: CA, NY, WA, BC, DE", await host.PostAsync(Page, ("check-credentials", "")));

    [Fact]
    public async Task TaxJarErrors_GivenWithTheirDetail_Logged_NoRequestWithoutToken()
    {
        using var s = new Scope(host);
        var since = DateTime.UtcNow;
        s.Settings.ApiToken = "wrong-token";
        Assert.Equal("TaxJar API error 401 (Unauthorized): Not authorized for route 'GET /v2/nexus/regions'",
            (await s.Manager.CheckConnectionAsync()).Error);
        Assert.Equal(401, (await s.Get<TaxTransactionLogService>().GetTaxTransactionLogsAsync(createdFromUtc: since)).Single().StatusCode);

        // A whitespace-only token counts as missing: the check fails before any request, so the
        // log still holds only the one 401 entry.
        s.Settings.ApiToken = " ";
        Assert.Equal("TaxJar API token is not configured.", (await s.Manager.CheckConnectionAsync()).Error);
        Assert.Single(await s.Get<TaxTransactionLogService>().GetTaxTransactionLogsAsync(createdFromUtc: since));
    }

    [Fact]
    public async Task TestTax_ForAnAddress()
    {
        var page = await host.PostAsync(Page, ("test-tax", ""), ("ApiToken", "test-token"), ("TestAddress.CountryId", "1"),
            ("TestAddress.StateProvinceId", "2"), ("TestAddress.City", "New York"), ("TestAddress.ZipPostalCode", "10001"));

        Assert.Contains("The test tax has been calculated.", page);
        Assert.Contains("<pre>Amount: 8.88; Rate: 8.875&#xA;HasNexus: true", page);
    }

    [Fact]
    public async Task OriginAddressTypeChange_LinkOrWarning()
    {
        using var s = new Scope(host);
        var controller = s.Controller<TaxJarSettingsController>();
        // Calls the action directly and reads Result by serializing the JsonResult's value and
        // parsing it back.
        async Task<string> Answer(TaxOriginAddressType type) =>
            (string)JsonNode.Parse(JsonSerializer.Serialize(((JsonResult)await controller.ChangeOriginAddressType((int)type)).Value))["Result"];

        Assert.StartsWith("Check the origin address on its <a href=", await Answer(TaxOriginAddressType.DefaultTaxAddress));
        s.Get<TaxSettings>().DefaultTaxAddressId = 0;
        Assert.StartsWith("The default tax address is not set.", await Answer(TaxOriginAddressType.DefaultTaxAddress));

        // An address with only a country and a city. InsertAsync gives it the Id used as shipping
        // origin, and the warning lists the missing parts in order.
        var austin = new Address { CountryId = 1, City = "Austin" };
        await s.Get<IRepository<Address>>().InsertAsync(austin);
        s.Get<ShippingSettings>().ShippingOriginAddressId = austin.Id;
        Assert.StartsWith("The shipping origin address is incomplete (missing: State or province, Address, ZIP or postal code).",
            await Answer(TaxOriginAddressType.ShippingOrigin));
    }

    [Fact]
    public async Task DebugLogFile_DownloadedAndCleared()
    {
        using (var s = new Scope(host))
        {
            s.Settings.showDebugInfo = true;
            await s.Manager.CheckConnectionAsync();
        }

        var web = host.Web;
        Assert.Contains("TaxJar [ConnectionTest] GET https://api.taxjar.com/v2/nexus/regions - status code: 200",
            await web.GetStringAsync("/Admin/TaxJarSettings/GetLogFile"));
        // ClearLogFile redirects to the page's log tab. Seeing Location, and then a Redirect
        // instead of a download, needs a client that does not follow redirects.
        Assert.Equal(Page + "#log-taxjar-tab-link", (await web.GetAsync("/Admin/TaxJarSettings/ClearLogFile")).Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await web.GetAsync("/Admin/TaxJarSettings/GetLogFile")).StatusCode);
        var page = await web.GetStringAsync(Page);
        Assert.Contains("The debug log file has been cleared.", page);
        Assert.Contains("The debug log file is empty.", page);
    }

    [Fact]
    public async Task RequestLog_ByTypeAndDates_NewestFirst()
    {
        using (var s = new Scope(host))
        {
            await s.Manager.CheckConnectionAsync();
            s.Settings.UseSandbox = true;
            await s.Manager.CheckConnectionAsync();
        }

        async Task<JsonNode> Grid(params (string, string)[] filter) =>
            JsonNode.Parse(await host.PostAsync("/Admin/TaxJarSettings/LogList", [("Length", "100"), .. filter]));
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // The production check ran first and the sandbox check second, so newest-first order puts
        // the sandbox entry at index 0.
        var found = (await Grid(("RequestTypeId", "8"), ("CreatedFrom", today), ("CreatedTo", today)))["data"].AsArray();

        Assert.Equal(["GET https://api.sandbox.taxjar.com/v2/nexus/regions", "GET https://api.taxjar.com/v2/nexus/regions"],
            found.Take(2).Select(entry => (string)entry["url"]));
        Assert.All(found, entry => Assert.Equal("Credentials check", (string)entry["requestType"]));
        Assert.Equal("admin@example.com", (string)found[0]["customerEmail"]);
        Assert.Equal(0, (int)(await Grid(("CreatedTo", DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"))))["recordsTotal"]);
    }

    [Fact]
    public async Task DebugLog_WrittenOnlyWhenShowDebugInfoIsOn()
    {
        // A fresh GUID makes the street unique, and appending the flag gives False or True, so
        // older log text cannot match and each pass's address shows which pass wrote it.
        var street = Guid.NewGuid().ToString();
        string path = null;
        foreach (var on in new[] { false, true })
        {
            using var s = new Scope(host);
            s.Settings.showDebugInfo = on;
            path = s.Get<ZENDATRALogger>().GetLogFilePath();
            await s.Manager.CalculateTestTaxAsync(new Address { CountryId = 3, Address1 = street + on });
        }

        var text = File.ReadAllText(path);
        Assert.DoesNotContain(street + false, text);
        Assert.Contains(street + true, text);
    }
}
