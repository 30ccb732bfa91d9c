using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Tax.TaxJar.Domain;

/// <summary>
/// Represents the checkout state that tax calculation depends on
/// </summary>
public class TaxTotalContext
{
    /// <summary>
    /// Gets or sets the address to calculate tax for
    /// </summary>
    public Address TaxAddress { get; set; }

    /// <summary>
    /// Gets or sets where the tax address comes from (see TaxJarDefaults address sources)
    /// </summary>
    public string AddressSource { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the cart requires shipping
    /// </summary>
    public bool RequiresShipping { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a pickup point is selected
    /// </summary>
    public bool PickupPointSelected { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a shipping method is selected
    /// </summary>
    public bool ShippingMethodSelected { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the tax address is complete enough for TaxJar
    /// </summary>
    public bool IsTaxAddressEntered { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the checkout data needed for the tax total is complete
    /// </summary>
    public bool IsCheckoutDataComplete { get; set; }
}
