// Stand-in for TaxJar's API v2: computes GET /v2/rates/{zip} and POST /v2/taxes from rates.json (no canned answers).
// Rule for an unknown US ZIP in /taxes: the destination state's base rate only (no county, city or special part);
// a destination with nexus but no entry in "regions" answers 404. /rates answers 404 for an unknown US/CA ZIP, and
// outside US/Canada it answers by the `country` query value (the ZIP is not looked up).
namespace TaxJarApi;

public static class TaxCalculator
{
    public static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    public static IResult Rate(RateData data, string zip, string country)
    {
        country = string.IsNullOrWhiteSpace(country) ? "US" : country.Trim().ToUpperInvariant();
        if (!RateData.IsUsOrCanada(country))
        {
            var r = data.FindRegion(country, null);
            return r == null ? Json.NotFound()
                : Results.Ok(new { Rate = new { Country = country, r.Name, r.StandardRate, r.FreightTaxable } });
        }

        var z = data.FindZip(zip, country);
        var region = z == null ? null : data.FindRegion(country, z.State);
        if (region == null)
            return Json.NotFound();
        var key = RateData.NormalizeZip(zip, country);
        if (country == "CA")
            return Results.Ok(new { Rate = new { Zip = key, Country = country, z.State, z.City,
                CombinedRate = region.Gst + region.Pst + region.Qst, region.FreightTaxable } });

        return Results.Ok(new { Rate = new { Zip = key, Country = country, z.State, region.StateRate, z.County, z.CountyRate,
            z.City, z.CityRate, CombinedDistrictRate = z.SpecialRate,
            CombinedRate = region.StateRate + z.CountyRate + z.CityRate + z.SpecialRate, region.FreightTaxable } });
    }

    public static IResult Taxes(RateData data, TaxRequest req)
    {
        var country = req.ToCountry?.Trim().ToUpperInvariant();
        var state = req.ToState?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(country))
            return Json.Error(400, "to_country is missing");
        if (country == "US" && string.IsNullOrWhiteSpace(req.ToZip))
            return Json.Error(400, "to_zip is missing");
        if (RateData.IsUsOrCanada(country) && string.IsNullOrEmpty(state))
            return Json.Error(400, "to_state is missing");
        if (!RateData.IsUsOrCanada(country))
            state = null;

        var zip = country == "US" ? data.FindZip(req.ToZip, country) : null;
        state = zip?.State ?? state;
        var sentLines = req.LineItems is { Count: > 0 };
        var lines = sentLines ? req.LineItems : [new TaxLineItem { Quantity = 1, UnitPrice = req.Amount ?? 0 }];
        var gross = lines.Select(l => Math.Max(0, Money((l.Quantity ?? 1) * (l.UnitPrice ?? 0) - (l.Discount ?? 0)))).ToList();
        // A request without shipping is taxed as if shipping were 0, whereas TaxJar rejects a
        // /v2/taxes request that leaves shipping out.
        var shipping = req.Shipping ?? 0;
        var orderTotal = Money(gross.Sum() + shipping);
        var jurisdictions = new { Country = country, State = state, zip?.County, City = zip?.City ?? req.ToCity };

        if (!data.HasNexus(country, state))
            return Results.Ok(new { Tax = new { OrderTotalAmount = orderTotal, Shipping = shipping, TaxableAmount = 0m,
                AmountToCollect = 0m, Rate = 0m, HasNexus = false, FreightTaxable = false, TaxSource = (string)null,
                req.ExemptionType, Jurisdictions = jurisdictions } });

        var region = data.FindRegion(country, state);
        if (region == null)
            return Json.NotFound();

        (string Name, decimal Rate)[] parts = country switch
        {
            "US" => [("state", region.StateRate), ("county", zip?.CountyRate ?? 0), ("city", zip?.CityRate ?? 0), ("special", zip?.SpecialRate ?? 0)],
            "CA" => [("gst", region.Gst), ("pst", region.Pst), ("qst", region.Qst)],
            _ => [("country", region.StandardRate)]
        };
        var combined = parts.Sum(p => p.Rate);
        var exempt = !string.IsNullOrEmpty(req.ExemptionType) && req.ExemptionType != "non_exempt";

        var items = lines.Select((l, i) =>
        {
            var taxed = !exempt && l.ProductTaxCode != "99999" && !region.ExemptCodes.Contains(l.ProductTaxCode ?? string.Empty);
            var taxable = taxed ? gross[i] : 0;
            return new { l.Id, TaxableAmount = taxable, TaxCollectable = Money(taxable * combined), CombinedTaxRate = taxed ? combined : 0 };
        }).ToList();
        var shippingTaxable = !exempt && region.FreightTaxable ? shipping : 0;
        var taxableAmount = items.Sum(x => x.TaxableAmount) + shippingTaxable;
        var toCollect = items.Sum(x => x.TaxCollectable) + Money(shippingTaxable * combined);

        var breakdown = new Dictionary<string, object>
        {
            ["taxable_amount"] = taxableAmount, ["tax_collectable"] = toCollect, ["combined_tax_rate"] = combined
        };
        foreach (var (name, rate) in parts)
        {
            var prefix = name == "special" ? "special_district" : name;
            breakdown[$"{prefix}_taxable_amount"] = taxableAmount;
            breakdown[$"{name}_tax_rate"] = rate;
            breakdown[country == "CA" ? name : $"{prefix}_tax_collectable"] = Money(taxableAmount * rate);
        }
        if (sentLines)
            breakdown["line_items"] = items;

        // TaxSource is always destination and no from_ address is read, whereas TaxJar can answer
        // with origin-based sourcing for an order within an origin-based state.
        return Results.Ok(new { Tax = new { OrderTotalAmount = orderTotal, Shipping = shipping, TaxableAmount = taxableAmount,
            AmountToCollect = toCollect, Rate = toCollect > 0 ? combined : 0, HasNexus = true, region.FreightTaxable,
            TaxSource = "destination", req.ExemptionType, Jurisdictions = jurisdictions, Breakdown = breakdown } });
    }
}
