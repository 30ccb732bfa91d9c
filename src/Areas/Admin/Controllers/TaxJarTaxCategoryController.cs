/*
 * Replaces the admin tax category pages with TaxJar-aware versions while the TaxJar tax plugin is
 * active, and otherwise hands off to the base tax controller. The list page builds a filter of
 * TaxJar product tax codes, and the grid endpoint joins each local tax category to a TaxJar
 * category by that code to build its description. Add, update and delete keep the product tax code
 * and related generic attributes in step with the category. The import and delete-imported actions
 * call the manager, report the counts through notifications, and then render the list page again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Tax.TaxJar.Api;
using MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;
using MelveVo.Plugin.Tax.TaxJar.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Controllers;

/// <summary>
/// Represents a tax category controller
/// </summary>
public class TaxJarTaxCategoryController : Nop.Web.Areas.Admin.Controllers.TaxController
{
    #region Fields

    /// <summary>
    /// Source of TaxJar categories, and the store for the per-category product tax code, used by
    /// every TaxJar branch below.
    /// </summary>
    protected readonly TaxJarManager _taxJarManager;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;

    #endregion

    #region Ctor

    /// <summary>
    /// The base-class dependencies are passed up to the base controller; the actions then use them
    /// through its fields, such as _taxPluginManager and _taxCategoryService.
    /// </summary>
    public TaxJarTaxCategoryController(TaxJarManager taxJarManager,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IPermissionService permissionService,
        ISettingService settingService,
        ITaxCategoryService taxCategoryService,
        ITaxModelFactory taxModelFactory,
        ITaxPluginManager taxPluginManager,
        TaxSettings taxSettings) : base(permissionService, settingService, taxCategoryService, taxModelFactory, taxPluginManager, taxSettings)
    {
        _taxJarManager = taxJarManager;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public override async Task<IActionResult> Categories()
    {
        // While TaxJar is not the active tax plugin, the base list page is used after the plugin
        // name is put into the route values.
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
        {
            RouteData.Values["pluginName"] = TaxJarDefaults.PluginName;
            return await base.Categories();
        }

        var model = new TaxCategorySearchModel();

        // Only TaxJar categories with a non-blank code are offered, sorted by name, each labelled
        // "Name (code)" with the code as its value.
        model.AvailableProductTaxCodes = (await _taxJarManager.GetCategoriesAsync())
            .Where(category => !string.IsNullOrWhiteSpace(category.ProductTaxCode))
            .OrderBy(category => category.Name)
            .Select(category => new SelectListItem($"{category.Name} ({category.ProductTaxCode})", category.ProductTaxCode)).ToList();
        // The "All" entry, with an empty value, is inserted after sorting so it stays first in the
        // list.
        model.AvailableProductTaxCodes.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.All"), string.Empty));

        model.SetGridPageSize();

        return View($"~/Plugins/{TaxJarDefaults.PluginName}/Areas/Admin/Views/TaxJarTaxCategory/Categories.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public override async Task<IActionResult> Categories(Nop.Web.Areas.Admin.Models.Tax.TaxCategorySearchModel searchModel)
    {
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return await base.Categories(searchModel);

        // The local tax categories are paged with the search model's page settings before the grid
        // rows are built.
        var taxCategories = (await _taxCategoryService.GetAllTaxCategoriesAsync())
            .ToPagedList(searchModel);
        // Grouping by the trimmed code before building the dictionary keeps ToDictionary from
        // throwing on duplicate keys; for example, " A1" and "A1" both become key "A1", and only
        // the first of them is kept.
        var taxJarCategories = (await _taxJarManager.GetCategoriesAsync())
            .Where(category => !string.IsNullOrWhiteSpace(category.ProductTaxCode))
            .GroupBy(category => category.ProductTaxCode.Trim())
            .ToDictionary(group => group.Key, group => group.First());

        //prepare grid model
        var model = await new TaxCategoryListModel().PrepareToGridAsync(searchModel, taxCategories, () =>
        {
            //fill in model values from the entity
            return taxCategories.SelectAwait(async taxCategory =>
            {
                // A missing product tax code becomes an empty string, since a null key would make
                // the dictionary lookup below throw.
                var taxCategoryModel = new TaxCategoryModel
                {
                    Id = taxCategory.Id,
                    Name = taxCategory.Name,
                    DisplayOrder = taxCategory.DisplayOrder,
                    ProductTaxCode = await _taxJarManager.GetProductTaxCodeAsync(taxCategory) ?? string.Empty
                };

                // The description comes from the first matching case: a known TaxJar code gives
                // "TaxJar name (TaxJar description)", an empty code gives the general description
                // resource, and any other code falls back to the stored description attribute or
                // an empty string.
                if (taxJarCategories.TryGetValue(taxCategoryModel.ProductTaxCode, out var taxJarCategory))
                    taxCategoryModel.Description = $"{taxJarCategory.Name} ({taxJarCategory.Description})";
                else if (string.IsNullOrEmpty(taxCategoryModel.ProductTaxCode))
                    taxCategoryModel.Description = await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.CategoryGeneralDescription");
                else
                    taxCategoryModel.Description = await _genericAttributeService
                        .GetAttributeAsync<string>(taxCategory, TaxJarDefaults.CategoryDescriptionAttribute) ?? string.Empty;

                return taxCategoryModel;
            });
        });

        // The grid receives the prepared page as JSON.
        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> TaxCategoryUpdate(TaxCategoryModel model)
    {
        // Invalid input is returned as JSON errors before anything is saved.
        if (!ModelState.IsValid)
            return ErrorJson(ModelState.SerializeErrors());

        // The base update stores the category's own fields, and its result is what this action
        // returns once the code has been handled.
        var result = await base.CategoryUpdate(model);

        //update the product tax code
        var category = await _taxCategoryService.GetTaxCategoryByIdAsync(model.Id);
        // The code is saved only when the category can be loaded by its id; otherwise only the
        // base result is returned.
        if (category is not null)
            await _taxJarManager.SaveProductTaxCodeAsync(category, model.ProductTaxCode);

        return result;
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> TaxCategoryAdd(TaxCategoryModel model)
    {
        // With TaxJar inactive, nothing is inserted and an empty JSON result is returned.
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return new NullJsonResult();

        if (!ModelState.IsValid)
            return ErrorJson(ModelState.SerializeErrors());

        // The category is inserted first, so the product tax code is attached to a category that
        // is already stored.
        var taxCategory = model.ToEntity(new TaxCategory());
        await _taxCategoryService.InsertTaxCategoryAsync(taxCategory);

        // A blank code is not saved, so the category starts with no product tax code.
        if (!string.IsNullOrWhiteSpace(model.ProductTaxCode))
            await _taxJarManager.SaveProductTaxCodeAsync(taxCategory, model.ProductTaxCode);

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public override async Task<IActionResult> CategoryDelete(int id)
    {
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return await base.CategoryDelete(id);

        // An unknown id throws instead of returning a result.
        var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(id)
            ?? throw new ArgumentException("No tax category found with the specified id");

        // The three TaxJar attributes are cleared while the category still exists, before the
        // category itself is deleted.
        await _genericAttributeService.SaveAttributeAsync<string>(taxCategory, TaxJarDefaults.ProductTaxCodeAttribute, null);
        await _genericAttributeService.SaveAttributeAsync<string>(taxCategory, TaxJarDefaults.CategoryDescriptionAttribute, null);
        await _genericAttributeService.SaveAttributeAsync<string>(taxCategory, TaxJarDefaults.CategoryImportedAttribute, null);
        await _taxCategoryService.DeleteTaxCategoryAsync(taxCategory);

        return new NullJsonResult();
    }

    /// <summary>
    /// This POST reaches the Categories action name but runs only when the submitted form contains
    /// the importCategories value.
    /// </summary>
    [HttpPost, ActionName("Categories")]
    [FormValueRequired("importCategories")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> ImportCategories()
    {
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return await Categories();

        // A null count means the import failed; otherwise the number is formatted into the success
        // message.
        var importedNumber = await _taxJarManager.ImportCategoriesAsync();
        if (importedNumber.HasValue)
        {
            _notificationService.SuccessNotification(
                string.Format(await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.Category.ImportedNumber"), importedNumber));
        }
        else
        {
            _notificationService
                .ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.Category.ImportedNumber.Error"));
        }

        // The list page is rendered again, so the notifications set above are shown with it.
        return await Categories();
    }

    /// <summary>
    /// Like the import action, this runs only when the form contains the deleteImportedCategories
    /// value.
    /// </summary>
    [HttpPost, ActionName("Categories")]
    [FormValueRequired("deleteImportedCategories")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
    public async Task<IActionResult> DeleteImportedCategories()
    {
        if (!await _taxPluginManager.IsPluginActiveAsync(TaxJarDefaults.SystemName))
            return await Categories();

        // A null result signals failure; otherwise Deleted holds the number removed and Skipped
        // the number left in place.
        var result = await _taxJarManager.DeleteImportedCategoriesAsync();
        if (result.HasValue)
        {
            _notificationService.SuccessNotification(
                string.Format(await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.Category.ImportedNumber.Deleted"), result.Value.Deleted));
            // A warning with the skipped count is added next to the success message only when at
            // least one category was skipped.
            if (result.Value.Skipped > 0)
            {
                _notificationService.WarningNotification(
                    string.Format(await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.Category.ImportedNumber.BrokenLinks"), result.Value.Skipped));
            }
        }
        else
        {
            _notificationService
                .ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Tax.TaxJar.Category.ImportedNumber.DeleteError"));
        }

        // The list page is shown again with whichever notifications were added.
        return await Categories();
    }


    #endregion
}
