using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

/// <summary>
/// Represents a log list model
/// </summary>
public record TaxTransactionLogListModel : BasePagedListModel<TaxTransactionLogModel>;
