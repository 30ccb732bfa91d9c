// Stand-in host for nopCommerce (not served by any registry): loads the plugins under Plugins/ the way nopCommerce does
// (plugin.json, DLL, consumers, settings, validators, INopStartup, IRouteProvider, MVC application part, views compiled at
// run time), keeps its data in memory, seeded from App_Data/data.json, and sends the outside hosts named in HostMap to
// this machine.
using System.Reflection;
using System.Runtime.Loader;
using FluentValidation;
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Host;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var contentRoot = builder.Environment.ContentRootPath;

services.AddHttpContextAccessor();
services.AddSingleton<NopDataStore>();
services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<IWorkContext, WorkContext>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<IAddressService, AddressService>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<IAttributeParser<Nop.Core.Domain.Orders.CheckoutAttribute, Nop.Core.Domain.Orders.CheckoutAttributeValue>, CheckoutAttributeParser>();
services.AddScoped<IProductService, ProductService>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<ICountryService, CountryService>();
services.AddScoped<IStateProvinceService, StateProvinceService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<IShoppingCartService, ShoppingCartService>();
services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddScoped<IPaymentService, PaymentService>();
services.AddScoped<PluginService>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<ITaxPluginManager, TaxPluginManager>();
services.AddScoped<ITaxCategoryService, TaxCategoryService>();
services.AddScoped<IBaseAdminModelFactory, BaseAdminModelFactory>();
services.AddScoped<ITaxModelFactory, TaxModelFactory>();
services.AddScoped<INopUrlHelper, NopUrlHelper>();

//every HttpClient made by IHttpClientFactory: requests to the hosts named in HostMap go to this machine
var hostMap = builder.Configuration.GetSection("HostMap").GetChildren().ToDictionary(item => item.Key, item => new Uri(item.Value!), StringComparer.OrdinalIgnoreCase);
services.ConfigureAll<HttpClientFactoryOptions>(options =>
    options.HttpMessageHandlerBuilderActions.Add(handlers => handlers.AdditionalHandlers.Add(new HostMapHandler(hostMap))));

var mvc = services.AddControllersWithViews();
var startups = new List<INopStartup>();
var routeProviders = new List<IRouteProvider>();
var assemblies = new List<Assembly> { typeof(Program).Assembly };

//plugins: each Plugins/*/plugin.json and its DLL, loaded once
var pluginsPath = Path.Combine(contentRoot, "Plugins");
foreach (var descriptorFile in Directory.Exists(pluginsPath) ? Directory.GetFiles(pluginsPath, "plugin.json", SearchOption.AllDirectories) : [])
{
    var folder = Path.GetDirectoryName(descriptorFile)!;
    var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(descriptorFile))!;
    var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(folder, descriptor.FileName));
    descriptor.ReferencedAssembly = assembly;
    descriptor.PluginType = assembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
    PluginService.Descriptors.Add(descriptor);
    mvc.ConfigureApplicationPartManager(manager => manager.ApplicationParts.Add(new PluginAssemblyPart(assembly)));
    assemblies.Add(assembly);

    foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
    {
        if (typeof(INopStartup).IsAssignableFrom(type))
            startups.Add((INopStartup)Activator.CreateInstance(type)!);
        if (typeof(IRouteProvider).IsAssignableFrom(type))
            routeProviders.Add((IRouteProvider)Activator.CreateInstance(type)!);
    }

    services.AddValidatorsFromAssembly(assembly, ServiceLifetime.Scoped);
}

foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
{
    //event consumers
    foreach (var consumer in type.GetInterfaces().Where(item => item.IsGenericType && item.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

    //settings, loaded through the setting service
    if (typeof(ISettings).IsAssignableFrom(type))
        services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());
}

foreach (var startup in startups.OrderBy(startup => startup.Order))
    startup.ConfigureServices(services, builder.Configuration);

services.AddFluentValidationAutoValidation();
mvc.AddRazorRuntimeCompilation();

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

//seed the in-memory database, bring installed plugins' tables up and update the plugins older than their plugin.json
HostData.Seed(app.Services.GetRequiredService<NopDataStore>(), Path.Combine(contentRoot, builder.Configuration["DataFile"] ?? "App_Data/data.json"));
using (var scope = app.Services.CreateScope())
{
    EngineContext.Current.CurrentScope = scope.ServiceProvider;
    var pluginService = scope.ServiceProvider.GetRequiredService<PluginService>();
    foreach (var (descriptor, _) in pluginService.GetInstalledPlugins())
        app.Services.GetRequiredService<NopDataStore>().ApplyMigrations(descriptor.ReferencedAssembly, true);
    await pluginService.UpdatePluginsAsync();
    EngineContext.Current.CurrentScope = null;
}

app.UseStaticFiles();
app.UseRouting();
foreach (var startup in startups.OrderBy(startup => startup.Order))
    startup.Configure(app);
foreach (var routeProvider in routeProviders.OrderByDescending(provider => provider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllers();
app.MapGet("/", () => Results.Redirect("/Admin/Plugins"));

app.Run();

public partial class Program;

namespace Nop.Web.Host
{
    /// <summary>Compiles the plugin's views against the plugin assembly itself (the host's references come from the host)</summary>
    public class PluginAssemblyPart(Assembly assembly) : AssemblyPart(assembly), ICompilationReferencesProvider
    {
        IEnumerable<string> ICompilationReferencesProvider.GetReferencePaths() => [Assembly.Location];
    }

    /// <summary>Rewrites requests to the mapped hosts (TaxJar, its sandbox, the licence server) to the local stand-ins</summary>
    public class HostMapHandler(IDictionary<string, Uri> hostMap) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri != null && hostMap.TryGetValue(request.RequestUri.Host, out var target))
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;

            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>The current customer is the one whose id the setting CurrentCustomerId names</summary>
    public class WorkContext(IConfiguration configuration, IRepository<Nop.Core.Domain.Customers.Customer> customerRepository) : IWorkContext
    {
        /// <summary>
        /// Every call gives the same customer: the one whose id is the CurrentCustomerId setting,
        /// or id 1 when the setting is absent. nopCommerce instead finds the customer from the
        /// request's authentication or guest cookie, and can create a guest.
        /// </summary>
        public Task<Nop.Core.Domain.Customers.Customer> GetCurrentCustomerAsync() =>
            customerRepository.GetByIdAsync(configuration.GetValue("CurrentCustomerId", 1));
    }

    public class StoreContext(IRepository<Nop.Core.Domain.Stores.Store> storeRepository) : IStoreContext
    {
        /// <summary>
        /// The store with the lowest id is always current, or null when there is none. nopCommerce
        /// first matches the request's host against each store's hosts.
        /// </summary>
        public Task<Nop.Core.Domain.Stores.Store> GetCurrentStoreAsync() => Task.FromResult(storeRepository.Table.OrderBy(store => store.Id).FirstOrDefault());
    }

    /// <summary>Fills the in-memory tables from the data file: one array of entities per table name</summary>
    public static class HostData
    {
        public static void Seed(NopDataStore dataStore, string path)
        {
            var entityTypes = typeof(BaseEntity).Assembly.GetTypes().Where(type => typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract)
                .ToDictionary(type => type.Name);
            var table = typeof(NopDataStore).GetMethod(nameof(NopDataStore.Table))!;
            foreach (var (name, rows) in JObject.Parse(File.ReadAllText(path)))
            {
                var list = (System.Collections.IList)table.MakeGenericMethod(entityTypes[name]).Invoke(dataStore, null)!;
                foreach (var row in rows!)
                    list.Add(row.ToObject(entityTypes[name]));
            }
        }
    }
}
