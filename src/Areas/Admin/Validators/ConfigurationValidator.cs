/*
 * Checks the admin configuration model: the API token must be non-empty and both cache times must
 * be zero or greater, with each failure reporting a message from the localization service.
 */
using FluentValidation;
using MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Tax.TaxJar.Areas.Admin.Validators;

/// <summary>
/// Represents configuration model validator
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // FluentValidation's NotEmpty rejects a null, empty or whitespace-only token.
        RuleFor(model => model.ApiToken)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.TaxJar.Fields.ApiToken.Required"));

        // Zero passes and -1 fails; the tax-rate cache time below follows the same rule.
        RuleFor(model => model.TaxTotalCacheTime).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.TaxJar.Fields.TaxTotalCacheTime.Error"));

        RuleFor(model => model.TaxRateByAddressCacheTime).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.TaxJar.Fields.TaxRateByAddressCacheTime.Error"));
    }
}
