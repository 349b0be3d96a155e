// Stand-in for nopCommerce's Nop.Services.Messages.INotificationService: the notifications kept in the request's TempData
// (as JSON) until a page shows them, so they outlive a redirect or a reload.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
}

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}

public class NotificationService : INotificationService
{
    public const string NotificationListKey = "NopNotifications";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    /// <summary>The notifications kept in TempData (reading them lets them go at the end of the request).</summary>
    public static List<NotifyData> GetNotifications(ITempDataDictionary tempData) =>
        tempData[NotificationListKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();

    private void Notify(NotifyType type, string message)
    {
        var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
        var notifications = GetNotifications(tempData);
        notifications.Add(new NotifyData { Type = type, Message = message });
        tempData[NotificationListKey] = JsonSerializer.Serialize(notifications);
    }

    /// <summary>
    /// All three methods ignore the encode flag, so messages are stored as given, while nopCommerce
    /// HTML-encodes the message when encode is true.
    /// </summary>
    public virtual void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message);

    public virtual void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message);

    public virtual void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message);
}
