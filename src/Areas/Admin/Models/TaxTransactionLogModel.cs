using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

/// <summary>
/// Log model
/// </summary>
public record TaxTransactionLogModel : BaseNopEntityModel
{
  #region Properties

  /// <summary>
  /// Gets or sets the request type identifier
  /// </summary>
  public int RequestTypeId { get; set; }

  /// <summary>
  /// Gets or sets the request type
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.RequestType")]
  public string RequestType { get; set; }

  /// <summary>
  /// Gets or sets the status code
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.StatusCode")]
  public int StatusCode { get; set; }

  /// <summary>
  /// Gets or sets the URL
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.Url")]
  public string Url { get; set; }

  /// <summary>
  /// Gets or sets the request message
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.RequestMessage")]
  public string RequestMessage { get; set; }

  /// <summary>
  /// Gets or sets the response message
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.ResponseMessage")]
  public string ResponseMessage { get; set; }

  /// <summary>
  /// Gets or sets the customer identifier
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.Customer")]
  public int? CustomerId { get; set; }

  /// <summary>
  /// Gets or sets the customer email
  /// </summary>
  public string CustomerEmail { get; set; }

  /// <summary>
  /// Gets or sets the creation date
  /// </summary>
  [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Log.CreatedDate")]
  public DateTime CreatedDate { get; set; }
  #endregion
}
