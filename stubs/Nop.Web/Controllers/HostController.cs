// Stand-in for nopCommerce's own admin pages and storefront tax calls, in their plainest form: plugin list, primary tax
// provider, customer and customer-role edit forms with their widget zones, system warnings, order actions, saved
// preferences, and the tax rate and total that nopCommerce's tax service asks the active tax provider for.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;

namespace Nop.Web.Host;

public class HostController(PluginService pluginService, IEventPublisher eventPublisher, IRepository<Customer> customerRepository,
    IRepository<CustomerRole> customerRoleRepository, IRepository<Order> orderRepository, IRepository<Product> productRepository,
    ICustomerService customerService, IGenericAttributeService genericAttributeService, IShoppingCartService shoppingCartService,
    ITaxPluginManager taxPluginManager, IWorkContext workContext, IStoreContext storeContext, WidgetSettings widgetSettings) : Controller
{
    /// <summary>View components of the active widget plugins for the zone, as nopCommerce's widget zone renders them</summary>
    protected async Task<IList<(string Zone, Type Component)>> GetWidgetsAsync(string zone)
    {
        var widgets = new List<(string, Type)>();
        // Widgets are picked only by the active-widget list and the zone. nopCommerce's widget
        // plugin manager also drops plugins limited to other stores or customer roles, and this
        // stub does not.
        foreach (var (descriptor, plugin) in pluginService.GetInstalledPlugins())
            if (plugin is IWidgetPlugin widget && widgetSettings.ActiveWidgetSystemNames.Contains(descriptor.SystemName) &&
                (await widget.GetWidgetZonesAsync()).Contains(zone) && widget.GetWidgetViewComponent(zone) is { } component)
                widgets.Add((zone, component));
        return widgets;
    }

    [HttpGet("Admin/Plugins")]
    public async Task<IActionResult> Plugins()
    {
        ViewBag.Primary = (await taxPluginManager.LoadPrimaryPluginAsync())?.PluginDescriptor.SystemName;
        return View(PluginService.Descriptors.Select(descriptor => (descriptor, pluginService.GetInstalledVersion(descriptor),
            pluginService.GetInstalledVersion(descriptor) != null ? descriptor.Instance(HttpContext.RequestServices).GetConfigurationPageUrl() : null)).ToList());
    }

    [HttpPost("Admin/Plugins/Install")]
    public async Task<IActionResult> Install(string systemName)
    {
        await pluginService.InstallAsync(PluginService.Descriptors.Single(descriptor => descriptor.SystemName == systemName));
        return Redirect("/Admin/Plugins");
    }

    [HttpPost("Admin/Plugins/Uninstall")]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await pluginService.UninstallAsync(PluginService.Descriptors.Single(descriptor => descriptor.SystemName == systemName));
        return Redirect("/Admin/Plugins");
    }

    [HttpGet("Admin/Customer/Edit/{id:int}")]
    public async Task<IActionResult> EditCustomer(int id)
    {
        var customer = await customerService.GetCustomerByIdAsync(id);
        if (customer == null)
            return NotFound();
        ViewBag.Widgets = await GetWidgetsAsync(Framework.Infrastructure.AdminWidgetZones.CustomerDetailsBlock);
        ViewBag.Customers = customerRepository.Table.ToList();
        return View("Customer", new CustomerModel { Id = customer.Id, Email = customer.Email, IsTaxExempt = customer.IsTaxExempt });
    }

    [HttpPost("Admin/Customer/Edit/{id:int}")]
    public async Task<IActionResult> EditCustomer(CustomerModel model)
    {
        await eventPublisher.PublishAsync(new ModelReceivedEvent<BaseNopModel>(model));
        // This stub does not check for a customer id that is not found. nopCommerce's customer
        // edit redirects to the customer list when the customer is missing or deleted.
        var customer = await customerService.GetCustomerByIdAsync(model.Id);
        customer.Email = model.Email;
        customer.IsTaxExempt = model.IsTaxExempt;
        await customerRepository.UpdateAsync(customer);
        return Redirect($"/Admin/Customer/Edit/{model.Id}");
    }

    [HttpGet("Admin/CustomerRole/Edit/{id:int}")]
    public async Task<IActionResult> EditCustomerRole(int id)
    {
        var role = await customerService.GetCustomerRoleByIdAsync(id);
        if (role == null)
            return NotFound();
        ViewBag.Widgets = await GetWidgetsAsync(Framework.Infrastructure.AdminWidgetZones.CustomerRoleDetailsTop);
        ViewBag.Roles = customerRoleRepository.Table.ToList();
        return View("CustomerRole", new CustomerRoleModel { Id = role.Id, Name = role.Name, TaxExempt = role.TaxExempt });
    }

    [HttpPost("Admin/CustomerRole/Edit/{id:int}")]
    public async Task<IActionResult> EditCustomerRole(CustomerRoleModel model)
    {
        await eventPublisher.PublishAsync(new ModelReceivedEvent<BaseNopModel>(model));
        var role = await customerService.GetCustomerRoleByIdAsync(model.Id);
        role.Name = model.Name;
        role.TaxExempt = model.TaxExempt;
        await customerRoleRepository.UpdateAsync(role);
        return Redirect($"/Admin/CustomerRole/Edit/{model.Id}");
    }

    [HttpGet("Admin/SystemWarnings")]
    public async Task<IActionResult> SystemWarnings()
    {
        var warnings = new List<SystemWarningModel>();
        // nopCommerce's own system warnings page runs many more checks. This stub reports only a
        // missing primary tax provider before it publishes the event.
        if (await taxPluginManager.LoadPrimaryPluginAsync() == null)
            warnings.Add(new SystemWarningModel { Level = SystemWarningLevel.Warning, Text = "No tax provider is active." });
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View(warnings);
    }

    [HttpGet("Admin/Orders")]
    public IActionResult Orders() => View(orderRepository.Table.ToList());

    /// <summary>Changes the order as nopCommerce's order processing does and publishes its event</summary>
    [HttpPost("Admin/Orders/{id:int}/{operation}")]
    public async Task<IActionResult> OrderAction(int id, string operation, decimal amount)
    {
        var order = await orderRepository.GetByIdAsync(id);
        if (order == null)
            return NotFound();

        switch (operation)
        {
            case "place":
                order.OrderStatus = OrderStatus.Pending;
                await orderRepository.UpdateAsync(order);
                await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
                break;
            case "paid":
                order.PaymentStatus = PaymentStatus.Paid;
                order.OrderStatus = OrderStatus.Processing;
                await orderRepository.UpdateAsync(order);
                await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order));
                await eventPublisher.PublishAsync(new OrderPaidEvent(order));
                break;
            case "complete":
            case "cancel":
                order.OrderStatus = operation == "complete" ? OrderStatus.Complete : OrderStatus.Cancelled;
                await orderRepository.UpdateAsync(order);
                await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order));
                break;
            case "refund":
                amount = amount > 0 ? Math.Min(amount, order.OrderTotal - order.RefundedAmount) : order.OrderTotal - order.RefundedAmount;
                order.RefundedAmount += amount;
                order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
                await orderRepository.UpdateAsync(order);
                await eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
                break;
            case "void":
                order.PaymentStatus = PaymentStatus.Voided;
                await orderRepository.UpdateAsync(order);
                await eventPublisher.PublishAsync(new OrderVoidedEvent(order));
                break;
            case "delete":
                await orderRepository.DeleteAsync(order);
                break;
            default:
                return BadRequest();
        }

        return Redirect("/Admin/Orders");
    }

    [HttpPost("Admin/Preferences/SavePreference")]
    public async Task<IActionResult> SavePreference(string name, bool value)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), name, value);
        return Json(new { result = true });
    }

    [HttpGet("tax/rate")]
    public async Task<IActionResult> TaxRate(int customerId, int productId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        var product = await productRepository.GetByIdAsync(productId);
        if (customer == null || product == null)
            return NotFound();

        //as nopCommerce's tax service: exempt products and customers pay no tax without asking the provider
        var customerRoles = await customerService.GetCustomerRolesAsync(customer);
        if (product.IsTaxExempt || customer.IsTaxExempt || customerRoles.Any(role => role.TaxExempt))
            return Json(new TaxRateResult());

        var provider = await taxPluginManager.LoadPrimaryPluginAsync(customer);
        if (provider == null)
            return Json(new TaxRateResult { Errors = ["No active tax provider"] });

        // The request carries no Address. nopCommerce's tax service fills it from the tax-based-on
        // setting before it asks the provider.
        return Json(await provider.GetTaxRateAsync(new TaxRateRequest
        {
            Customer = customer,
            Product = product,
            TaxCategoryId = product.TaxCategoryId,
            Price = product.Price,
            CurrentStoreId = (await storeContext.GetCurrentStoreAsync()).Id
        }));
    }

    [HttpGet("tax/total")]
    public async Task<IActionResult> TaxTotal(int customerId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
            return NotFound();

        var provider = await taxPluginManager.LoadPrimaryPluginAsync(customer);
        if (provider == null)
            return Json(new TaxTotalResult { Errors = ["No active tax provider"] });

        var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
        return Json(await provider.GetTaxTotalAsync(new TaxTotalRequest
        {
            Customer = customer,
            StoreId = storeId,
            ShoppingCart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId),
            UsePaymentMethodAdditionalFee = true
        }));
    }
}
