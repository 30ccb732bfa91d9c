/*
 * Search model for the tax category list that also carries an inline add-category form and the
 * selectable product tax codes.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

public record TaxCategorySearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Both collections start empty rather than null, so each is usable before anything fills it.
    /// </summary>
    public TaxCategorySearchModel()
    {
        AddTaxCategory = new TaxCategoryModel();
        AvailableProductTaxCodes = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    public TaxCategoryModel AddTaxCategory { get; set; }

    public IList<SelectListItem> AvailableProductTaxCodes { get; set; }

    #endregion
}
