/*
 * Extends the admin tax category model with a product tax code, labelled through a localized
 * resource key, and a plain description field.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Tax;
using Nop.Web.Areas.Admin.Models.Tax;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

public record TaxCategoryModel : Nop.Web.Areas.Admin.Models.Tax.TaxCategoryModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ProductTaxCode")]
    public string ProductTaxCode { get; set; }

    public string Description { get; set; }
    #endregion
}
