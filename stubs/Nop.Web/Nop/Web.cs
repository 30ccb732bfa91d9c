// Stand-in for nopCommerce's Nop.Web.Framework library and the admin area of Nop.Web (models, base controllers, factories):
// only the members that the TaxJar plugin and this host use.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Tax;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel;

    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>Paging as the admin grids (DataTables) post it: draw, start, length</summary>
    public partial record BaseSearchModel : BaseNopModel
    {
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length;
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }

        /// <summary>
        /// The default of 15 is fixed in this stub. nopCommerce's parameterless SetGridPageSize
        /// reads the default grid page size and the available page sizes from the admin area
        /// settings.
        /// </summary>
        public void SetGridPageSize(int pageSize = 15)
        {
            Start = 0;
            Length = pageSize;
        }
    }

    public partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListExtensions
    {
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel) =>
            new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize > 0 ? searchModel.PageSize : int.MaxValue);

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = await dataFillFunction().ToListAsync();
            listModel.Draw = searchModel.Draw;
            listModel.RecordsTotal = objectList.TotalCount;
            listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult() : JsonResult(null);
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources when it is shown</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute;

    public static class ModelStateExtensions
    {
        public static object SerializeErrors(this ModelStateDictionary modelState) => modelState
            .Where(entry => entry.Value!.Errors.Any())
            .ToDictionary(entry => entry.Key, entry => entry.Value!.Errors.Select(error => error.ErrorMessage).ToArray());
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current customer holds every named permission</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute(params string[] permissions) : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            foreach (var permission in permissions)
                if (!await permissionService.AuthorizeAsync(permission))
                {
                    // When a permission fails, this stub answers with a plain 403 text response
                    // naming that permission. nopCommerce's filter sends the customer to the
                    // access-denied page instead.
                    context.Result = new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = "Access denied: " + permission };
                    return;
                }
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action when the posted form holds one of the named buttons</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && HttpMethods.IsPost(request.Method) &&
                submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }

    public abstract class BaseController : Controller
    {
        protected virtual IActionResult ErrorJson(object errors) => Json(new { error = errors });
    }
}

namespace Nop.Web.Framework.Events
{
    public class ModelReceivedEvent<T>(T model)
    {
        public T Model { get; } = model;
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string CustomerDetailsBlock => "admin_customer_details_block";
        public static string CustomerRoleDetailsTop => "admin_customer_role_details_top";
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        string RouteUrl(string routeName, object values = null);
    }

    public class NopUrlHelper(LinkGenerator linkGenerator, IHttpContextAccessor httpContextAccessor) : INopUrlHelper
    {
        public string RouteUrl(string routeName, object values = null) => httpContextAccessor.HttpContext is { } context
            ? linkGenerator.GetPathByRouteValues(context, routeName, values)
            : linkGenerator.GetPathByRouteValues(routeName, values);
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>;

    public static class ValidatorExtensions
    {
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(
            this IRuleBuilderOptions<TModel, TProperty> ruleBuilder, Task<string> errorMessage) =>
            ruleBuilder.WithMessage(errorMessage.GetAwaiter().GetResult());
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent;
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : BaseController;

    /// <summary>The host's tax pages: providers, primary provider, tax categories</summary>
    public class TaxController(IPermissionService permissionService, ISettingService settingService, ITaxCategoryService taxCategoryService,
        ITaxModelFactory taxModelFactory, ITaxPluginManager taxPluginManager, TaxSettings taxSettings) : BaseAdminController
    {
        protected readonly IPermissionService _permissionService = permissionService;
        protected readonly ISettingService _settingService = settingService;
        protected readonly ITaxCategoryService _taxCategoryService = taxCategoryService;
        protected readonly ITaxModelFactory _taxModelFactory = taxModelFactory;
        protected readonly ITaxPluginManager _taxPluginManager = taxPluginManager;
        protected readonly TaxSettings _taxSettings = taxSettings;

        [Framework.Mvc.Filters.CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
        public async Task<IActionResult> MarkAsPrimaryProvider(string systemName)
        {
            if (await _taxPluginManager.LoadAllPluginsAsync() is var providers && providers.Any(p => p.PluginDescriptor.SystemName == systemName))
            {
                _taxSettings.ActiveTaxProviderSystemName = systemName;
                await _settingService.SaveSettingAsync(_taxSettings);
            }

            // This stub always redirects to /Admin/Plugins, whether or not the system name matched
            // a loaded provider. nopCommerce's TaxController returns to its tax providers list
            // instead.
            return Redirect("/Admin/Plugins");
        }

        [Framework.Mvc.Filters.CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
        public virtual async Task<IActionResult> Categories() =>
            View("~/Areas/Admin/Views/Tax/Categories.cshtml", await _taxModelFactory.PrepareTaxCategorySearchModelAsync(new TaxCategorySearchModel()));

        [HttpPost]
        [Framework.Mvc.Filters.CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
        public virtual async Task<IActionResult> Categories(TaxCategorySearchModel searchModel) =>
            Json(await _taxModelFactory.PrepareTaxCategoryListModelAsync(searchModel));

        [HttpPost]
        [Framework.Mvc.Filters.CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
        public virtual async Task<IActionResult> CategoryUpdate(TaxCategoryModel model)
        {
            if (!ModelState.IsValid)
                return ErrorJson(Framework.Mvc.ModelBinding.ModelStateExtensions.SerializeErrors(ModelState));

            var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(model.Id) ?? throw new ArgumentException("No tax category found with the specified id");
            await _taxCategoryService.UpdateTaxCategoryAsync(Infrastructure.Mapper.Extensions.MappingExtensions.ToEntity(model, taxCategory));
            return new NullJsonResult();
        }

        [HttpPost]
        [Framework.Mvc.Filters.CheckPermission(StandardPermission.Configuration.MANAGE_TAX_SETTINGS)]
        public virtual async Task<IActionResult> CategoryDelete(int id)
        {
            var taxCategory = await _taxCategoryService.GetTaxCategoryByIdAsync(id) ?? throw new ArgumentException("No tax category found with the specified id");
            await _taxCategoryService.DeleteTaxCategoryAsync(taxCategory);
            return new NullJsonResult();
        }
    }
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IBaseAdminModelFactory
    {
        Task PrepareCountriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
        Task PrepareStatesAndProvincesAsync(IList<SelectListItem> items, int? countryId, bool withSpecialDefaultItem = true, string defaultItemText = null);
    }

    public class BaseAdminModelFactory(ICountryService countryService, IStateProvinceService stateProvinceService) : IBaseAdminModelFactory
    {
        /// <summary>
        /// In this stub, country names are added as stored and the fallback text is a fixed English
        /// string. nopCommerce's factory passes both through localization.
        /// </summary>
        public async Task PrepareCountriesAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            foreach (var country in await countryService.GetAllCountriesAsync())
                items.Add(new SelectListItem(country.Name, country.Id.ToString()));
            if (withSpecialDefaultItem)
                items.Insert(0, new SelectListItem(defaultItemText ?? "Select country", "0"));
        }

        public async Task PrepareStatesAndProvincesAsync(IList<SelectListItem> items, int? countryId, bool withSpecialDefaultItem = true, string defaultItemText = null)
        {
            if (countryId.HasValue)
                foreach (var state in await stateProvinceService.GetStateProvincesByCountryIdAsync(countryId.Value))
                    items.Add(new SelectListItem(state.Name, state.Id.ToString()));
            if (withSpecialDefaultItem)
                items.Insert(0, new SelectListItem(defaultItemText ?? "*", "0"));
        }
    }

    public interface ITaxModelFactory
    {
        Task<TaxCategorySearchModel> PrepareTaxCategorySearchModelAsync(TaxCategorySearchModel searchModel);
        Task<TaxCategoryListModel> PrepareTaxCategoryListModelAsync(TaxCategorySearchModel searchModel);
    }

    public class TaxModelFactory(ITaxCategoryService taxCategoryService) : ITaxModelFactory
    {
        public Task<TaxCategorySearchModel> PrepareTaxCategorySearchModelAsync(TaxCategorySearchModel searchModel)
        {
            searchModel.SetGridPageSize();
            return Task.FromResult(searchModel);
        }

        public async Task<TaxCategoryListModel> PrepareTaxCategoryListModelAsync(TaxCategorySearchModel searchModel)
        {
            var categories = (await taxCategoryService.GetAllTaxCategoriesAsync()).ToPagedList(searchModel);
            return await new TaxCategoryListModel().PrepareToGridAsync(searchModel, categories, () => categories
                .Select(category => new TaxCategoryModel { Id = category.Id, Name = category.Name, DisplayOrder = category.DisplayOrder })
                .ToAsyncEnumerable());
        }
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TaxCategory ToEntity(this TaxCategoryModel model, TaxCategory destination)
        {
            destination.Name = model.Name;
            destination.DisplayOrder = model.DisplayOrder;
            return destination;
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public partial record AddressModel : BaseNopEntityModel
    {
        public string City { get; set; }
        public string Address1 { get; set; }
        public string ZipPostalCode { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public IList<SelectListItem> AvailableCountries { get; set; } = [];
        public IList<SelectListItem> AvailableStates { get; set; } = [];
    }

    public enum SystemWarningLevel
    {
        CopyrightRemovalKey,
        Warning
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}

namespace Nop.Web.Areas.Admin.Models.Customers
{
    public partial record CustomerModel : BaseNopEntityModel
    {
        public string Email { get; set; }
        public bool IsTaxExempt { get; set; }
    }

    public partial record CustomerRoleModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public bool TaxExempt { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Tax
{
    public partial record TaxCategoryModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial record TaxCategorySearchModel : BaseSearchModel;

    public partial record TaxCategoryListModel : BasePagedListModel<TaxCategoryModel>;
}
