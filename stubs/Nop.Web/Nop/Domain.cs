// Stand-in for nopCommerce's domain entities, settings and events (Nop.Core.Domain.*): only the members that the
// TaxJar plugin and this host use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
        public int TaxCategoryId { get; set; }
        public bool IsTaxExempt { get; set; }
        public bool IsShipEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = [];
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string ZipPostalCode { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public bool IsTaxExempt { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        /// <summary>
        /// Role membership is a list on the customer in this stub; nopCommerce keeps it in a
        /// separate customer-to-role mapping table.
        /// </summary>
        public List<int> CustomerRoleIds { get; set; } = [];
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool TaxExempt { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    /// <summary>
    /// nopCommerce also has Authorized = 20, which this stub lacks; the other values match.
    /// </summary>
    public enum PaymentStatus
    {
        Pending = 10,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class Order : BaseEntity
    {
        public string CustomOrderNumber { get; set; }
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? PickupAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public string ShippingMethod { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CheckoutAttributesXml { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributesXml { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
    }

    public class CheckoutAttribute : BaseEntity
    {
        public string Name { get; set; }
        public bool IsTaxExempt { get; set; }
        public int TaxCategoryId { get; set; }
    }

    public class CheckoutAttributeValue : BaseEntity
    {
        public int AttributeId { get; set; }
        public string Name { get; set; }
        public decimal PriceAdjustment { get; set; }
    }

    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    /// <summary>
    /// Carries only the order in this stub; nopCommerce's event also carries the previous order
    /// status.
    /// </summary>
    public class OrderStatusChangedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderRefundedEvent(Order order, decimal amount)
    {
        public Order Order { get; } = order;
        public decimal Amount { get; } = amount;
    }

    public class OrderVoidedEvent(Order order)
    {
        public Order Order { get; } = order;
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingSettings : ISettings
    {
        public int ShippingOriginAddressId { get; set; }
        public bool AllowPickupInStore { get; set; }
    }

    public class ShippingOption
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    public class PickupPoint
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string StateAbbreviation { get; set; }
        public string CountryCode { get; set; }
        public string ZipPostalCode { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxCategory : BaseEntity
    {
        public string Name { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class TaxSettings : ISettings
    {
        public string ActiveTaxProviderSystemName { get; set; }
        public int DefaultTaxAddressId { get; set; }
        public bool ShippingIsTaxable { get; set; }
        public bool PaymentMethodAdditionalFeeIsTaxable { get; set; }
        public int PaymentMethodAdditionalFeeTaxClassId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    /// <summary>An order subtotal discount in percent, applied to every cart while active</summary>
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>
        /// nopCommerce's discounts also have a discount type, a fixed-amount option, start and end
        /// dates and coupon codes; this stub has only a percentage and an active flag.
        /// </summary>
        public decimal DiscountPercentage { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public class PaymentSettings : ISettings
    {
        /// <summary>Additional handling fee by payment method system name</summary>
        public Dictionary<string, decimal> AdditionalFees { get; set; } = [];
    }
}
