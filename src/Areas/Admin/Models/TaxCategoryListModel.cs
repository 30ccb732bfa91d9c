/*
 * Paged list model that carries TaxCategoryModel rows for an admin grid.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models
{
    public record TaxCategoryListModel : BasePagedListModel<TaxCategoryModel>
    {
    }
}
