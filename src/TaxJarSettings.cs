using Nop.Core.Configuration;
using MelveVo.Plugin.Tax.TaxJar.Domain;

namespace MelveVo.Plugin.Tax.TaxJar
{
    /// <summary>
    /// Represents plugin settings
    /// </summary>
    public class TaxJarSettings : ISettings
    {
        #region Api settings

        /// <summary>
        /// API token
        /// </summary>
        public string ApiToken { get; set; }

        /// <summary>
        /// Use sandbox
        /// </summary>
        public bool UseSandbox { get; set; }

        #endregion

        #region Tax calculation settings

        /// <summary>
        /// Gets or sets a value indicating whether to enable logging
        /// </summary>
        public bool EnableLogging { get; set; }

        /// <summary>
        /// Get a value indicating whether to calculate sales tax without submitting any transactions
        /// </summary>
        public bool TaxCalculationOnly { get; set; }

        /// <summary>
        /// Gets or sets a syncing transactions event
        /// </summary>
        public TransactionSyncEvent TransactionSyncEvent { get; set; }

        /// <summary>
        /// Gets or sets a tax calculation origin address type
        /// </summary>
        public TaxOriginAddressType TaxOriginAddressType { get; set; }

        /// <summary>
        /// A value indicating whether to skip nonexistent nexus state regions
        /// </summary>
        public bool SkipNonNexusRegions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to calculate tax rate only
        /// </summary>
        public bool GetTaxRateByAddressOnly { get; set; }

        /// <summary>
        /// Gets or sets a cache time (in minutes) for tax rates. 0 - do not cache
        /// </summary>
        public int TaxRateByAddressCacheTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to calculate tax amount for the order total
        /// </summary>
        public bool GetTaxTotalAfterShippingMethodOnly { get; set; }

        /// <summary>
        /// Gets or sets a cache time (in minutes) for tax amount. 0 - do not cache
        /// </summary>
        public int TaxTotalCacheTime { get; set; }

        /// <summary>
        /// Gets or sets a payment fee tax code
        /// </summary>
        public string PaymentFeeTaxCode { get; set; }

        #endregion

        #region Exemption settings

        /// <summary>
        /// Get or set a list of comma-separated two-letter ISO codes of countries to calculate tax (e.g., US,CA)
        /// </summary>
        public string AllowCountryCodes { get; set; }

        /// <summary>
        /// Get or set a list of comma-separated full-length names or abbreviations of states or provinces to calculate tax (e.g., AZ,FL)
        /// </summary>
        public string AllowStateProvinceCodes { get; set; }

        /// <summary>
        /// Get or set a list of comma-separated full-length names or abbreviations of states or provinces to exempt from tax (e.g., AZ,FL)
        /// </summary>
        public string DenyStateProvinceCodes { get; set; }

        #endregion

        #region Debugging information and license

        /// <summary>
        /// Gets or sets a value indicating whether to show debugging information
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a plugin license key
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets a plugin version
        /// </summary>
        public int Version { get; set; }

        #endregion
    }
}
