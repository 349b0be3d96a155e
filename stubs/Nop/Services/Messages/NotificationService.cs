// Stand-in for nopCommerce's Nop.Services.Messages.INotificationService: the notifications of one request, in a list.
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
    public List<NotifyData> Notifications { get; } = new();

    private void Notify(NotifyType type, string message) =>
        Notifications.Add(new NotifyData { Type = type, Message = message });

    public virtual void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message);

    public virtual void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message);

    public virtual void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message);
}
