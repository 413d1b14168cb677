using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.KlaviyoConnector;

/// <summary>
/// Represents an event consumer, which makes and displays a warning if the required conditions are not met
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _testDataPlugin;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    #endregion

    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        string message = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + @"" +
                   message,
            DontEncode = true,
        });
    }
}
