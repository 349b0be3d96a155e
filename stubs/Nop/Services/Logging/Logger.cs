// Stand-in for nopCommerce's Nop.Services.Logging.ILogger: log entries kept in a repository (in memory).
using Nop.Core;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>A log entry (nop keeps it as Nop.Core.Domain.Logging.Log).</summary>
public class LogRecord : BaseEntity
{
    public string Level { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public interface ILogger
{
    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null);
}

public class DefaultLogger : ILogger
{
    private readonly IRepository<LogRecord> _logRepository;

    public DefaultLogger(IRepository<LogRecord> logRepository)
    {
        _logRepository = logRepository;
    }

    private Task InsertLogAsync(string level, string message, Exception exception)
    {
        return _logRepository.InsertAsync(new LogRecord
        {
            Level = level,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual Task WarningAsync(string message, Exception exception = null) => InsertLogAsync("Warning", message, exception);

    public virtual Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync("Error", message, exception);
}
