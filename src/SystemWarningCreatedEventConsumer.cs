/*
 * Adds a licence warning to the admin system-warning list when the test-data plugin reports a
 * message, and adds nothing when that message is null or empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Text;

namespace MelveVo.Plugin.Shipping.ShipStation
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _TestData;

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _TestData = vsn;
        }
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var msg = await _TestData.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(msg))
                return;

            // DontEncode is set, so the message text is shown without HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = ShipStationConnectorDefaults.SystemName + new StringBuilder("").ToString() + msg,
                DontEncode = true
            });
        }
    }
}
