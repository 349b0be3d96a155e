// Stand-in for nopCommerce's Nop.Services.Logging.ILogger: log entries kept in a repository (in memory), each also
// written to the host's own log (its console).
using Microsoft.Extensions.Logging;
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
    private readonly ILogger<DefaultLogger> _hostLogger;

    public DefaultLogger(IRepository<LogRecord> logRepository, ILogger<DefaultLogger> hostLogger)
    {
        _logRepository = logRepository;
        _hostLogger = hostLogger;
    }

    /// <summary>
    /// Unlike nopCommerce's logger, this records no customer, IP address, page or referrer URL, and
    /// it applies no ignore-word list.
    /// </summary>
    private Task InsertLogAsync(LogLevel level, string message, Exception exception)
    {
        _hostLogger.Log(level, exception, "{Message}", message);
        return _logRepository.InsertAsync(new LogRecord
        {
            Level = level.ToString(),
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception);

    public virtual Task ErrorAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Error, message, exception);
}
