// Stand-in for TaxJar's API v2: the data it answers from (rates.json) and the request it reads, snake_case JSON.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaxJarApi;

public sealed class RateData
{
    public List<string> Tokens { get; set; } = [];
    public List<NexusRegion> NexusRegions { get; set; } = [];
    public List<Category> Categories { get; set; } = [];
    /// <summary>"US-CA", "CA-BC" (state or province) or "DE" (country outside US and Canada).</summary>
    public Dictionary<string, Region> Regions { get; set; } = [];
    /// <summary>US ZIP (5 digits) or Canadian postal code (upper case, no spaces).</summary>
    public Dictionary<string, ZipRate> Zips { get; set; } = [];

    public static RateData Load(string path) =>
        JsonSerializer.Deserialize<RateData>(File.ReadAllText(path), Json.Options);

    public static bool IsUsOrCanada(string country) => country is "US" or "CA";

    public static string NormalizeZip(string zip, string country)
    {
        zip = (zip ?? string.Empty).Trim().ToUpperInvariant();
        return country == "US" ? zip[..Math.Min(5, zip.Length)] : zip.Replace(" ", string.Empty);
    }

    public ZipRate FindZip(string zip, string country) =>
        Zips.TryGetValue(NormalizeZip(zip, country), out var z) && z.Country == country ? z : null;

    public Region FindRegion(string country, string state) =>
        Regions.GetValueOrDefault(IsUsOrCanada(country) ? $"{country}-{state}" : country);

    public bool HasNexus(string country, string state) => NexusRegions.Any(n => n.CountryCode == country &&
        (string.IsNullOrEmpty(n.RegionCode) || n.RegionCode == state));
}

public sealed class NexusRegion
{
    public string CountryCode { get; set; }
    public string Country { get; set; }
    public string RegionCode { get; set; }
    public string Region { get; set; }
}

public sealed class Category
{
    public string Name { get; set; }
    public string ProductTaxCode { get; set; }
    public string Description { get; set; }
}

public sealed class Region
{
    public string Name { get; set; }
    public decimal StateRate { get; set; }
    public decimal Gst { get; set; }
    public decimal Pst { get; set; }
    public decimal Qst { get; set; }
    public decimal StandardRate { get; set; }
    public bool FreightTaxable { get; set; }
    public List<string> ExemptCodes { get; set; } = [];
}

public sealed class ZipRate
{
    public string Country { get; set; } = "US";
    public string State { get; set; }
    public string County { get; set; }
    public decimal CountyRate { get; set; }
    public string City { get; set; }
    public decimal CityRate { get; set; }
    public decimal SpecialRate { get; set; }
}

public sealed class TaxRequest
{
    public string ToCountry { get; set; }
    public string ToZip { get; set; }
    public string ToState { get; set; }
    public string ToCity { get; set; }
    public decimal? Amount { get; set; }
    public decimal? Shipping { get; set; }
    public string ExemptionType { get; set; }
    public List<TaxLineItem> LineItems { get; set; }
}

public sealed class TaxLineItem
{
    public string Id { get; set; }
    public decimal? Quantity { get; set; }
    public string ProductTaxCode { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Discount { get; set; }
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = Apply(new JsonSerializerOptions());

    public static JsonSerializerOptions Apply(JsonSerializerOptions o)
    {
        o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
        o.PropertyNameCaseInsensitive = true;
        o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        return o;
    }

    /// <summary>TaxJar's error body: {"error","detail","status"}.</summary>
    public static IResult Error(int status, string detail) => Results.Json(new
    {
        Error = status switch { 400 => "Bad Request", 401 => "Unauthorized", 404 => "Not Found", _ => "Unprocessable Entity" },
        Detail = detail,
        Status = status
    }, statusCode: status);

    public static IResult NotFound() => Error(404, "Resource can't be found");
}
