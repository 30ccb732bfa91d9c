using MelveVo.Plugin.Tax.TaxJar.Logger;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Tax.TaxJar.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<TaxJarHttpClient>();
        services.AddScoped<TaxJarManager>();
        services.AddScoped<TaxTransactionLogService>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<TaxJarSettings>().showDebugInfo));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
        //the plugin adds no middleware
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
