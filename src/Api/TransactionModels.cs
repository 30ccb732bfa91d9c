using Newtonsoft.Json;

namespace MelveVo.Plugin.Tax.TaxJar.Api;

/// <summary>
/// Represents an order or refund transaction request (POST/PUT /transactions/orders, POST /transactions/refunds)
/// </summary>
public class TransactionRequest
{
    [JsonProperty("transaction_id")]
    public string TransactionId { get; set; }

    [JsonProperty("transaction_reference_id")]
    public string TransactionReferenceId { get; set; }

    [JsonProperty("transaction_date")]
    public string TransactionDate { get; set; }

    [JsonProperty("from_country")]
    public string FromCountry { get; set; }

    [JsonProperty("from_zip")]
    public string FromZip { get; set; }

    [JsonProperty("from_state")]
    public string FromState { get; set; }

    [JsonProperty("from_city")]
    public string FromCity { get; set; }

    [JsonProperty("from_street")]
    public string FromStreet { get; set; }

    [JsonProperty("to_country")]
    public string ToCountry { get; set; }

    [JsonProperty("to_zip")]
    public string ToZip { get; set; }

    [JsonProperty("to_state")]
    public string ToState { get; set; }

    [JsonProperty("to_city")]
    public string ToCity { get; set; }

    [JsonProperty("to_street")]
    public string ToStreet { get; set; }

    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("shipping")]
    public decimal Shipping { get; set; }

    [JsonProperty("sales_tax")]
    public decimal SalesTax { get; set; }

    [JsonProperty("exemption_type")]
    public string ExemptionType { get; set; }

    [JsonProperty("line_items")]
    public List<TransactionLineItem> LineItems { get; set; }
}

/// <summary>
/// Represents a line item of a transaction request
/// </summary>
public class TransactionLineItem
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("product_identifier")]
    public string ProductIdentifier { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("product_tax_code")]
    public string ProductTaxCode { get; set; }

    [JsonProperty("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonProperty("discount")]
    public decimal Discount { get; set; }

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
