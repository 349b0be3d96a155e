/*
 * Callers pass these keys to GetResourceAsync to get the text. The installed text for
 * UploadCompletedWithErrorMessage has a {0} placeholder that string.Format fills with the export
 * error.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Helpers;

/// <summary>
/// Resource keys of the order upload messages.
/// </summary>
public static class LocalizationHelper
{
    public const string Failed = "Plugins.MelveVo.ShipStation.UploadOrder.Failed";
    public const string UploadCompleted = "Plugins.MelveVo.ShipStation.UploadOrder.Completed";
    public const string UploadCompletedWithErrorMessage = "Plugins.MelveVo.ShipStation.UploadOrder.CompletedWithError";
    public const string St = "";
}
