using MelveVo.Plugin.Tax.TaxJar.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Tax.TaxJar.Services;

/// <summary>
/// Represents the service of the TaxJar request log
/// </summary>
public class TaxTransactionLogService
{
    #region Fields

    protected readonly IRepository<TaxTransactionLog> _taxTransactionLogRepository;

    #endregion

    #region Ctor

    public TaxTransactionLogService(IRepository<TaxTransactionLog> taxTransactionLogRepository)
    {
        _taxTransactionLogRepository = taxTransactionLogRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets logged requests, newest first
    /// </summary>
    /// <param name="requestTypeId">Request type identifier; null to load all types</param>
    /// <param name="createdFromUtc">Log item creation from; null to load all records</param>
    /// <param name="createdToUtc">Log item creation to; null to load all records</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the logged requests</returns>
    public async Task<IPagedList<TaxTransactionLog>> GetTaxTransactionLogsAsync(int? requestTypeId = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await _taxTransactionLogRepository.GetAllPagedAsync(query =>
        {
            if (requestTypeId.HasValue)
                query = query.Where(log => log.RequestTypeId == requestTypeId.Value);

            if (createdFromUtc.HasValue)
                query = query.Where(log => log.CreatedDateUtc >= createdFromUtc.Value);

            if (createdToUtc.HasValue)
                query = query.Where(log => log.CreatedDateUtc <= createdToUtc.Value);

            return query.OrderByDescending(log => log.CreatedDateUtc).ThenByDescending(log => log.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Inserts a logged request
    /// </summary>
    /// <param name="taxTransactionLog">Logged request</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task InsertTaxTransactionLogAsync(TaxTransactionLog taxTransactionLog)
    {
        await _taxTransactionLogRepository.InsertAsync(taxTransactionLog, false);
    }

    #endregion
}
