/*
 * Carries the TaxJar plugin's admin settings page state between controller and view: licence
 * details, API credentials, calculation and caching options, region filters, a test-address block
 * and a transaction-log search block. Field labels come from locale resource keys through
 * NopResourceDisplayName. Each integer Id property is paired with a SelectListItem list that
 * supplies the dropdown choices for it. Every collection and nested model starts non-null, so the
 * view can render an empty form before anything is loaded.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;

/// <summary>
/// Represents a TaxJar configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    public ConfigurationModel()
    {
        // Nested models and lists are created here so the view and model binding never meet a null
        // reference, even when no settings have been loaded yet.
        TestAddress = new AddressModel();
        NexusRegions = new List<string>();
        TaxOriginAddressTypes = new List<SelectListItem>();
        TransactionSyncEvents = new List<SelectListItem>();
        TaxTransactionLogSearchModel = new TaxTransactionLogSearchModel();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Settings.SerialNumber")]
    public string SerialNumber { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Settings.StoreUrl")]
    public string StoreUrl { get; set; }
    /// <summary>
    /// The status and trial end are display values filled in by whoever builds the model; nothing
    /// here derives them.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }
    public bool HideLicenseBlock { get; set; }
    public bool IsConfigured { get; set; }
    public bool IsActiveProvider { get; set; }
    /// <summary>
    /// The token is rendered as a password input, and NoTrim keeps the posted value exactly as
    /// typed, leading and trailing whitespace included.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.ApiToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ApiToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.UseSandbox")]
    public bool UseSandbox { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.EnableLogging")]
    public bool EnableLogging { get; set; }

    /// <summary>
    /// Each entry is one region code string; the list is empty rather than null when none are
    /// chosen.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.NexusRegions")]
    public IList<string> NexusRegions { get; set; }

    public AddressModel TestAddress { get; set; }
    /// <summary>
    /// Holds the text shown after a tax calculation is run against TestAddress.
    /// </summary>
    public string TestTaxResult { get; set; }

    public TaxTransactionLogSearchModel TaxTransactionLogSearchModel { get; set; }
    public bool HideGeneralBlock { get; set; }
    public bool HideLogBlock { get; set; }
    public bool HideTestTaxBlock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxCalculationOnly")]
    public bool TaxCalculationOnly { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TransactionSyncEvent")]
    public int TransactionSyncEventId { get; set; }
    public IList<SelectListItem> TransactionSyncEvents { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxOriginAddressType")]
    public int TaxOriginAddressTypeId { get; set; }
    public IList<SelectListItem> TaxOriginAddressTypes { get; set; }
    public string TaxOriginAddressWarning { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.SkipNonNexusRegions")]
    public bool SkipNonNexusRegions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.GetTaxRateByAddressOnly")]
    public bool GetTaxRateByAddressOnly { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxRateByAddressCacheTime")]
    public int TaxRateByAddressCacheTime { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.GetTaxTotalAfterShippingMethodOnly")]
    public bool GetTaxTotalAfterShippingMethodOnly { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.TaxTotalCacheTime")]
    public int TaxTotalCacheTime { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.PaymentFeeTaxCode")]
    public string PaymentFeeTaxCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.AllowCountryCodes")]
    public string AllowCountryCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.AllowStateProvinceCodes")]
    public string AllowStateProvinceCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Tax.TaxJar.Fields.DenyStateProvinceCodes")]
    public string DenyStateProvinceCodes { get; set; }

    #endregion
}
