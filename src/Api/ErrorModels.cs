using Newtonsoft.Json;

namespace MelveVo.Plugin.Tax.TaxJar.Api;

/// <summary>
/// Represents an error answer of the TaxJar API
/// </summary>
public class ErrorResponse
{
    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("detail")]
    public string Detail { get; set; }
}

/// <summary>
/// Represents a failed TaxJar API call
/// </summary>
public class TaxJarApiException : Exception
{
    #region Ctor

    public TaxJarApiException(int statusCode, string error, string detail)
        : base($"TaxJar API error {statusCode}{(string.IsNullOrEmpty(error) ? string.Empty : $" ({error})")}: {detail}")
    {
        StatusCode = statusCode;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the HTTP status code
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Gets a value indicating whether the transaction already exists (422)
    /// </summary>
    public bool IsAlreadyExists => StatusCode == 422;

    /// <summary>
    /// Gets a value indicating whether the resource was not found (404)
    /// </summary>
    public bool IsNotFound => StatusCode == 404;

    #endregion
}
