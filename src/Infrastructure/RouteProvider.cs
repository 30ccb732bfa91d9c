using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Tax.TaxJar.Infrastructure;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(name: TaxJarDefaults.ConfigurationRouteName,
            pattern: "Admin/TaxJar/Configure",
            defaults: new { controller = "TaxJarSettings", action = "Configure", area = AreaNames.ADMIN });

        //the plugin's tax categories page replaces the one of the host
        endpointRouteBuilder.MapControllerRoute(name: TaxJarDefaults.TaxCategoriesRouteName,
            pattern: "Admin/Tax/Categories",
            defaults: new { controller = "TaxJarTaxCategory", action = "Categories", area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Gets a priority of route provider (above the host's routes)
    /// </summary>
    public int Priority => 1;
}
