using Newtonsoft.Json;

namespace MelveVo.Plugin.Tax.TaxJar.Api;

/// <summary>
/// Represents an order or refund transaction request (POST/PUT /transactions/orders, POST /transactions/refunds)
/// </summary>
public class TransactionRequest : TaxAddressRequest
{
    [JsonProperty("transaction_id")]
    public string TransactionId { get; set; }

    [JsonProperty("transaction_reference_id")]
    public string TransactionReferenceId { get; set; }

    [JsonProperty("transaction_date")]
    public string TransactionDate { get; set; }

    [JsonProperty("sales_tax")]
    public decimal SalesTax { get; set; }

    [JsonProperty("line_items")]
    public List<TransactionLineItem> LineItems { get; set; }
}

/// <summary>
/// Represents a line item of a transaction request
/// </summary>
public class TransactionLineItem : TaxLineItem
{
    [JsonProperty("product_identifier")]
    public string ProductIdentifier { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("sales_tax")]
    public decimal SalesTax { get; set; }
}

/// <summary>
/// Represents the answer of the order transaction calls
/// </summary>
public class OrderTransactionResponse
{
    [JsonProperty("order")]
    public TransactionResult Order { get; set; }
}

/// <summary>
/// Represents the answer of the refund transaction calls
/// </summary>
public class RefundTransactionResponse
{
    [JsonProperty("refund")]
    public TransactionResult Refund { get; set; }
}

/// <summary>
/// Represents a transaction kept by TaxJar
/// </summary>
public class TransactionResult
{
    [JsonProperty("transaction_id")]
    public string TransactionId { get; set; }

    [JsonProperty("amount")]
    public decimal? Amount { get; set; }

    [JsonProperty("sales_tax")]
    public decimal? SalesTax { get; set; }
}
