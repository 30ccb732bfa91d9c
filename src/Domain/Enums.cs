namespace MelveVo.Plugin.Tax.TaxJar.Domain;

/// <summary>
/// Represents a type of TaxJar request (logged in the request log)
/// </summary>
public enum TaxRequestType
{
    /// <summary>
    /// Not a request of the plugin (left out of the log filter)
    /// </summary>
    Unknown = 0,
    CartTax = 1,
    AddressTaxRate = 2,
    OrderTransaction = 3,
    Refund = 4,
    Void = 5,
    OrderCancelled = 6,
    OrderDeleted = 7,
    ConnectionTest = 8,
    NexusRegions = 9,
    Categories = 10,
    TestCalculation = 11
}

/// <summary>
/// Represents the order event on which the order transaction is reported to TaxJar
/// </summary>
public enum TransactionSyncEvent
{
    OrderPlaced = 1,
    OrderPaid = 2,
    OrderCompleted = 3,

    /// <summary>
    /// Orders are not reported automatically
    /// </summary>
    Audited = 4
}

/// <summary>
/// Represents the address used as the origin of tax calculation
/// </summary>
public enum TaxOriginAddressType
{
    /// <summary>
    /// The shipping origin address (shipping settings)
    /// </summary>
    ShippingOrigin = 1,

    /// <summary>
    /// The default tax address (tax settings)
    /// </summary>
    DefaultTaxAddress = 2
}
