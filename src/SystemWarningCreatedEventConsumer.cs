/*
 * Adds a warning to the admin system warning list whenever the licence lookup returns a message.
 * Each raised SystemWarningCreatedEvent triggers a fresh lookup, and nothing is added when the
 * message is null or empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Tax.TaxJar;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _pluginService;

    public SystemWarningCreatedEventConsumer(TestDataPlugin pluginService)
    {
        _pluginService = pluginService;
    }

    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _pluginService.GetMessageAboutLicenceAsync();

        if (string.IsNullOrEmpty(message))
            return;

        // The text is prefixed with the plugin system name, and DontEncode is set so the message
        // is passed through without HTML encoding.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{TaxJarDefaults.SystemName} {message}",
            DontEncode = true
        });
    }
}
