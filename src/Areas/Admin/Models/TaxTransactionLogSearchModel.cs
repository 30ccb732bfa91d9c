using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

/// <summary>
/// Represents a log search model
/// </summary>
public record TaxTransactionLogSearchModel : BaseSearchModel
{
  #region Ctor

  public TaxTransactionLogSearchModel()
  {
    AvailableRequestTypes = new List<SelectListItem>();
  }

  #endregion

  #region Properties

  /// <summary>
  /// Gets or sets the request type identifier
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.RequestType")]
  public int RequestTypeId { get; set; }

  public IList<SelectListItem> AvailableRequestTypes { get; set; }

  /// <summary>
  /// Gets or sets the search start date
  /// </summary>
  [UIHint("DateNullable")]
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.CreatedFrom")]
  public DateTime? CreatedFrom { get; set; }

  /// <summary>
  /// Gets or sets the search end date
  /// </summary>
  [UIHint("DateNullable")]
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.Search.CreatedTo")]
  public DateTime? CreatedTo { get; set; }
  #endregion
}
