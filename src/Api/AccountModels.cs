using Newtonsoft.Json;

namespace MelveVo.Plugin.Tax.TaxJar.Api;

/// <summary>
/// Represents the answer of GET /nexus/regions
/// </summary>
public class NexusRegionsResponse
{
    [JsonProperty("regions")]
    public List<NexusRegion> Regions { get; set; }
}

/// <summary>
/// Represents a nexus region of the account
/// </summary>
public class NexusRegion
{
    [JsonProperty("country_code")]
    public string CountryCode { get; set; }

    [JsonProperty("country")]
    public string Country { get; set; }

    [JsonProperty("region_code")]
    public string RegionCode { get; set; }

    [JsonProperty("region")]
    public string Region { get; set; }
}

/// <summary>
/// Represents the answer of GET /categories
/// </summary>
public class CategoriesResponse
{
    [JsonProperty("categories")]
    public List<TaxJarCategory> Categories { get; set; }
}

/// <summary>
/// Represents a TaxJar product tax category
/// </summary>
public class TaxJarCategory
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("product_tax_code")]
    public string ProductTaxCode { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }
}
