using Newtonsoft.Json;

namespace MelveVo.Plugin.Tax.TaxJar.Api;

/// <summary>
/// Represents the addresses and amounts that tax and transaction requests share
/// </summary>
public abstract class TaxAddressRequest
{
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

    [JsonProperty("exemption_type")]
    public string ExemptionType { get; set; }
}

/// <summary>
/// Represents a request to calculate sales tax (POST /taxes)
/// </summary>
public class TaxRequest : TaxAddressRequest
{
    [JsonProperty("line_items")]
    public List<TaxLineItem> LineItems { get; set; }
}

/// <summary>
/// Represents a line item of a tax request
/// </summary>
public class TaxLineItem
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("product_tax_code")]
    public string ProductTaxCode { get; set; }

    [JsonProperty("unit_price")]
    public decimal UnitPrice { get; set; }

    [JsonProperty("discount")]
    public decimal Discount { get; set; }
}

/// <summary>
/// Represents the answer of POST /taxes
/// </summary>
public class TaxResponse
{
    [JsonProperty("tax")]
    public TaxResult Tax { get; set; }
}

/// <summary>
/// Represents calculated sales tax
/// </summary>
public class TaxResult
{
    [JsonProperty("taxable_amount")]
    public decimal? TaxableAmount { get; set; }

    [JsonProperty("amount_to_collect")]
    public decimal? AmountToCollect { get; set; }

    [JsonProperty("rate")]
    public decimal? Rate { get; set; }

    [JsonProperty("has_nexus")]
    public bool? HasNexus { get; set; }

    [JsonProperty("freight_taxable")]
    public bool? FreightTaxable { get; set; }

    [JsonProperty("tax_source")]
    public string TaxSource { get; set; }

    [JsonProperty("jurisdictions")]
    public TaxJurisdictions Jurisdictions { get; set; }

    [JsonProperty("breakdown")]
    public TaxBreakdown Breakdown { get; set; }
}

/// <summary>
/// Represents the jurisdictions of calculated sales tax
/// </summary>
public class TaxJurisdictions
{
    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("county")]
    public string County { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }
}

/// <summary>
/// Represents the breakdown of calculated sales tax (rates are fractions)
/// </summary>
public class TaxBreakdown
{
    [JsonProperty("combined_tax_rate")]
    public decimal? CombinedTaxRate { get; set; }

    [JsonProperty("state_tax_rate")]
    public decimal? StateTaxRate { get; set; }

    [JsonProperty("state_tax_collectable")]
    public decimal? StateTaxCollectable { get; set; }

    [JsonProperty("county_tax_rate")]
    public decimal? CountyTaxRate { get; set; }

    [JsonProperty("county_tax_collectable")]
    public decimal? CountyTaxCollectable { get; set; }

    [JsonProperty("city_tax_rate")]
    public decimal? CityTaxRate { get; set; }

    [JsonProperty("city_tax_collectable")]
    public decimal? CityTaxCollectable { get; set; }

    [JsonProperty("special_tax_rate")]
    public decimal? SpecialTaxRate { get; set; }

    [JsonProperty("special_district_tax_collectable")]
    public decimal? SpecialDistrictTaxCollectable { get; set; }

    [JsonProperty("country_tax_rate")]
    public decimal? CountryTaxRate { get; set; }

    [JsonProperty("gst_tax_rate")]
    public decimal? GstTaxRate { get; set; }

    [JsonProperty("pst_tax_rate")]
    public decimal? PstTaxRate { get; set; }

    [JsonProperty("qst_tax_rate")]
    public decimal? QstTaxRate { get; set; }

    [JsonProperty("line_items")]
    public List<TaxBreakdownLineItem> LineItems { get; set; }
}

/// <summary>
/// Represents a line item of the tax breakdown
/// </summary>
public class TaxBreakdownLineItem
{
}

/// <summary>
/// Represents the answer of GET /rates/{zip}
/// </summary>
public class RateResponse
{
    [JsonProperty("rate")]
    public RateResult Rate { get; set; }
}

/// <summary>
/// Represents the rates for a location (fractions)
/// </summary>
public class RateResult
{
    [JsonProperty("combined_rate")]
    public decimal? CombinedRate { get; set; }

    [JsonProperty("standard_rate")]
    public decimal? StandardRate { get; set; }
}
