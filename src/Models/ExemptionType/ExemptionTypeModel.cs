/*
 * Admin view model for one exemption type: it holds the chosen value, the id of a preceding page
 * element, and the options offered for selection.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Models.ExemptionType;

public record ExemptionTypeModel : BaseNopEntityModel
{
    #region Properties

    public string PrecedingElementId { get; set; }

    /// <summary>
    ///     Gets or sets the exemption type
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ExemptionType")]
    public string ZENDATRATaxJarExemptionType { get; set; }

    /// <summary>
    /// Set to an empty list in the constructor, so views can enumerate it before it is filled.
    /// </summary>
    public List<SelectListItem> ExemptionTypes { get; set; }

    #endregion

    #region Ctor

    public ExemptionTypeModel()
    {
        ExemptionTypes = new List<SelectListItem>();
    }

    #endregion
}
