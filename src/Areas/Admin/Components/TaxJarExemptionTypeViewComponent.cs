using MelveVo.Plugin.Tax.TaxJar.Models.ExemptionType;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Components;

/// <summary>
/// Represents the view component of the exemption type on the customer and customer role edit pages
/// </summary>
public class TaxJarExemptionTypeViewComponent : NopViewComponent
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly ITaxPluginManager _taxPluginManager;

    #endregion

    #region Ctor

    public TaxJarExemptionTypeViewComponent(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        ITaxPluginManager taxPluginManager)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _taxPluginManager = taxPluginManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data: the customer or customer role model of the page</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the view component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return Content(string.Empty);

        BaseEntity entity = null;
        string precedingElementId = null;
        if (widgetZone == AdminWidgetZones.CustomerDetailsBlock && additionalData is CustomerModel customerModel)
        {
            entity = await _customerService.GetCustomerByIdAsync(customerModel.Id);
            precedingElementId = "IsTaxExempt";
        }
        else if (widgetZone == AdminWidgetZones.CustomerRoleDetailsTop && additionalData is CustomerRoleModel customerRoleModel)
        {
            entity = await _customerService.GetCustomerRoleByIdAsync(customerRoleModel.Id);
            precedingElementId = "TaxExempt";
        }

        if (entity == null)
            return Content(string.Empty);

        var exemptionType = await _genericAttributeService.GetAttributeAsync<string>(entity, TaxJarDefaults.ExemptionTypeAttribute);

        var model = new ExemptionTypeModel
        {
            Id = entity.Id,
            PrecedingElementId = precedingElementId,
            ZENDATRATaxJarExemptionType = exemptionType
        };

        //the "not set" value is not an exemption type, so the event consumer saves no type for it
        model.ExemptionTypes.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ExemptionType.NotSet"), "0"));
        model.ExemptionTypes.AddRange(TaxJarDefaults.ExemptionTypes
            .Select(type => new SelectListItem(type, type, string.Equals(type, exemptionType, StringComparison.Ordinal))));

        return View($"~/Plugins/{TaxJarDefaults.PluginName}/Areas/Admin/Views/ExemptionType/ExemptionType.cshtml", model);
    }

    #endregion
}
