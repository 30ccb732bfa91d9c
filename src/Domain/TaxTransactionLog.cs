using Nop.Core;

namespace MelveVo.Plugin.Tax.TaxJar.Domain;

/// <summary>
/// Represents a logged TaxJar request
/// </summary>
public class TaxTransactionLog : BaseEntity
{
    /// <summary>
    /// Gets or sets the request type identifier (see <see cref="TaxRequestType"/>)
    /// </summary>
    public int RequestTypeId { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code (0 when no answer came)
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the method and URL
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Gets or sets the request body
    /// </summary>
    public string RequestMessage { get; set; }

    /// <summary>
    /// Gets or sets the response body
    /// </summary>
    public string ResponseMessage { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the customer of the request
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Gets or sets the date and time of the request
    /// </summary>
    public DateTime CreatedDateUtc { get; set; }
}
