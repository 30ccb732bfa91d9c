using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Tax.TaxJar.Domain;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Tax.TaxJar.Tests;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host>;

/// <summary>
/// Starts the TaxJar stand-in (its built DLL, on a free loopback port) and the nopCommerce stand-in host in process,
/// seeded from its own App_Data/data.json, with HostMap sending TaxJar and the licence server to that port.
/// </summary>
public sealed class Host : IAsyncLifetime
{
    private Process _api;

    public WebApplicationFactory<Program> App { get; private set; }

    /// <summary>The TaxJar stand-in itself, to see what the plugin reported</summary>
    public HttpClient Api { get; private set; }

    /// <summary>A new client of the host (its own cookies, so its own notifications), not following redirects</summary>
    public HttpClient Web => App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static string Meta(string key) =>
        typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var root = Meta("Root");
        var dll = Path.Combine(root, "stubs", "TaxJarApi", "bin", Meta("Configuration"), "net10.0", "TaxJarApi.dll");
        _api = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{dll}\" --urls {url} --Logging:LogLevel:Default=Warning"));
        Api = new HttpClient { BaseAddress = new Uri(url + "/v2/") };
        Api.DefaultRequestHeaders.Authorization = new("Token", "test-token");
        for (var i = 0; ; i++)
            try { await Api.GetAsync("categories"); break; }
            catch (HttpRequestException) when (i < 200) { await Task.Delay(100); }

        App = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseContentRoot(Path.Combine(root, "stubs", "Nop.Web"));
            foreach (var host in new[] { "api.taxjar.com", "api.sandbox.taxjar.com", "license.melvevo.com" })
                builder.UseSetting("HostMap:" + host, url);
        });
    }

    public async Task DisposeAsync()
    {
        if (App != null)
            await App.DisposeAsync();
        _api?.Kill(true);
        _api?.Dispose();
    }

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(field => KeyValuePair.Create(field.Key, field.Value)));

    public async Task<string> PostAsync(string url, params (string Key, string Value)[] form) =>
        await (await Web.PostAsync(url, Form(form))).Content.ReadAsStringAsync();

    /// <summary>Posts the configuration page's form: answers the page and the settings saved, then puts the settings back</summary>
    public async Task<(string Page, TaxJarSettings Saved)> PostConfigurationAsync(params (string Key, string Value)[] form)
    {
        TaxJarSettings before;
        using (var s = new Scope(this))
            before = await s.Get<ISettingService>().LoadSettingAsync<TaxJarSettings>();
        try
        {
            var page = await PostAsync("/Admin/TaxJar/Configure", form);
            using var s = new Scope(this);
            return (page, await s.Get<ISettingService>().LoadSettingAsync<TaxJarSettings>());
        }
        finally
        {
            using var s = new Scope(this);
            await s.Get<ISettingService>().SaveSettingAsync(before);
        }
    }

    /// <summary>What the TaxJar stand-in keeps for an order transaction (an empty update answers it), or null</summary>
    public async Task<JsonNode> ReportedAsync(string transactionId)
    {
        var response = await Api.PutAsync("transactions/orders/" + transactionId, new StringContent("{}", null, "application/json"));
        return response.IsSuccessStatusCode ? JsonNode.Parse(await response.Content.ReadAsStringAsync())["order"] : null;
    }
}

/// <summary>
/// A unit of work outside a request, as nopCommerce has one: a service scope of the host, the engine's current scope
/// and an HTTP context (for URLs and notifications), with the static cache emptied before and after
/// </summary>
public sealed class Scope : IDisposable
{
    private readonly IServiceScope _scope;
    private readonly HttpContext _http;

    public Scope(Host host)
    {
        _scope = host.App.Services.CreateScope();
        EngineContext.Current.CurrentScope = _scope.ServiceProvider;
        _http = new DefaultHttpContext { RequestServices = _scope.ServiceProvider };
        _http.SetEndpoint(new Endpoint(null, null, "test"));
        Get<IHttpContextAccessor>().HttpContext = _http;
        Get<IStaticCacheManager>().ClearAsync().GetAwaiter().GetResult();
    }

    public TaxJarSettings Settings => Get<TaxJarSettings>();

    public TaxJarManager Manager => Get<TaxJarManager>();

    public T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    public T Controller<T>() where T : Controller
    {
        var controller = ActivatorUtilities.CreateInstance<T>(_scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext(new(_http, new RouteData(), new ControllerActionDescriptor()));
        return controller;
    }

    public Task<string> AttributeAsync(Nop.Core.BaseEntity entity, string key) =>
        Get<IGenericAttributeService>().GetAttributeAsync<string>(entity, key);

    /// <summary>Log entries of a request type since a moment</summary>
    public async Task<int> LoggedAsync(TaxRequestType type, DateTime since) =>
        (await Get<TaxTransactionLogService>().GetTaxTransactionLogsAsync((int)type, since)).Count;

    /// <summary>A new paid order of customer 2 (Los Angeles): 2 books for 40.00, a T-shirt for 25.00, 7.50 shipping</summary>
    public async Task<Order> OrderAsync(string number = null, decimal tax = 6.50m, decimal fee = 0)
    {
        var order = new Order
        {
            CustomOrderNumber = number ?? "T-" + Guid.NewGuid().ToString("N"),
            CustomerId = 2, StoreId = 1, BillingAddressId = 2, ShippingAddressId = 2, ShippingMethod = "Ground",
            PaymentMethodSystemName = "Payments.Manual", PaymentMethodAdditionalFeeExclTax = fee,
            OrderSubtotalExclTax = 65, OrderShippingExclTax = 7.50m, OrderTax = tax, OrderTotal = 72.50m + fee + tax,
            OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid, CreatedOnUtc = DateTime.UtcNow
        };
        await Get<IRepository<Order>>().InsertAsync(order);
        await Get<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 1, Quantity = 2, PriceExclTax = 40 });
        await Get<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 2, Quantity = 1, PriceExclTax = 25 });
        return order;
    }

    public void Dispose()
    {
        Get<IStaticCacheManager>().ClearAsync().GetAwaiter().GetResult();
        Get<IHttpContextAccessor>().HttpContext = null;
        EngineContext.Current.CurrentScope = null;
        _scope.Dispose();
    }
}
