/*
 * Helper methods for the controller. Two make sure background tasks are scheduled and enabled, and
 * one adds previously chosen carrier codes that a select list lacks. The rest log debug text,
 * detect vendor users and show license notices. The task helpers look tasks up by type name and
 * only write when something must change.
 */
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Web.Framework.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers
{
    public partial class ShipStationConnectorController : BasePluginController
    {
        #region Methods       

        /// <summary>
        /// Creates the license task with a 24-hour interval (24 * 60 * 60 = 86400 seconds) if none
        /// exists, re-enables it if it was disabled, and otherwise leaves it as it is.
        /// </summary>
        public async Task ManageLicense()
        {
            var task =  await _scheduleTaskService.GetTaskByTypeAsync("MelveVo.Plugin.Misc.ShipStation.Services.LicenceTasks");
            if (task == null)
            {
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = "License Manager for ShipStation Connector",
                    Seconds = 24 * 60 * 60,
                    Type = "MelveVo.Plugin.Misc.ShipStation.Services.LicenceTasks",
                    Enabled = true,
                    StopOnError = false
                });
            }
            else
            {
                if (!task.Enabled)
                {
                    task.Enabled = true;
                    await _scheduleTaskService.UpdateTaskAsync(task);
                }
            }
        }

        /// <summary>
        /// Unlike ManageLicense, this never creates the task; if no task of that type exists,
        /// nothing happens.
        /// </summary>
        private async Task RunCheckingDeliveryStatusAsync()
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName);
            if (task != null && !task.Enabled)
            {
                task.Enabled = true;
                await _scheduleTaskService.UpdateTaskAsync(task);
            }
        }

        private async Task PrepareSelectedCarrierItemsAsync(IList<SelectListItem> items, IEnumerable<string> selectedCodes)
        {
            // Blank codes are dropped, duplicates are removed by ordinal comparison, and codes
            // already present as an item value are skipped. For example, selected {"A", "A", " ",
            // "B"} with "B" already listed leaves only "A" to add.
            var codes = selectedCodes.Where(code => !String.IsNullOrWhiteSpace(code)).Distinct(StringComparer.Ordinal).Where(code => !items.Any(item => item.Value == code)).ToList();
            if (!codes.Any())
                return;

            var resource = await _localizationService.GetResourceAsync("Plugins.MelveVo.ShipStation.Bulk.Country");
            foreach (var code in codes)
                items.Add(new SelectListItem
                {
                    Text = code.Replace("||", "|") + " (*" + resource + ")",
                    Value = code,
                    Selected = true
                });
        }


        private async Task DebugInfo(string message)
        {
            if (_debugMode && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private async Task<bool> IsCurrentVendorAsync()
        {
            var vendor = await _workContext.GetCurrentVendorAsync();

            return (vendor != null);
        }

        private async Task CheckLicense()
        {
            var licenseStatusMsg = await _TestData.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(licenseStatusMsg))
            {
                var licenseStatus = await _TestData.GetLicenseStatusAsync();

                // NotFound and Development get a warning and every other status gets an error. An
                // empty message means no notification at all.
                if (licenseStatus  == LicenseStatus.NotFound || licenseStatus  == LicenseStatus.Development)
                        _notificationService.WarningNotification(licenseStatusMsg, true);
                else
                        ErrorNotification(licenseStatusMsg, true);
            }
        }
       
        #endregion Methods
    }
}
