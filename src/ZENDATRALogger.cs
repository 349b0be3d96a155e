/*
 * Appends timestamped, redacted lines to one log file under App_Data, but only when the logger was
 * built enabled. It also lets that file be cleared or read whole.
 */
using MelveVo.Plugin.Shipping.ShipStation.Enumerations;
using Nop.Core;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// The plugin's debug log file (App_Data), downloadable and clearable from the configuration page.
/// Everything written passes through <see cref="ShipStationLogRedactor.Redact"/>.
/// </summary>
public class ZENDATRALogger
{
    private const string LogFileVirtualPath = "~/App_Data/ShipStationConnector.log";

    /// <summary>
    /// Static, so every logger instance in the process shares it, and appends and clears never
    /// interleave.
    /// </summary>
    private static readonly object _fileLock = new();

    private readonly bool _enabled;

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
    }

    public string GetLogFilePath()
    {
        return CommonHelper.DefaultFileProvider.MapPath(LogFileVirtualPath);
    }

    public string GetPrefix()
    {
        return ShipStationConnectorDefaults.SystemName + ": ";
    }

    public void Debug(string message)
    {
        if (!_enabled)
            return;

        var path = GetLogFilePath();
        // Redaction runs on the whole line, timestamp included. Timestamps are UTC with
        // milliseconds.
        var text = ShipStationLogRedactor.Redact($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}") + Environment.NewLine;

        lock (_fileLock)
        {
            // Creates App_Data if it is absent, so the first write does not depend on the folder
            // already existing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, text);
        }
    }

    public Task LogMessageAsync(string message)
    {
        Debug(message);

        return Task.CompletedTask;
    }

    public Task InsertLogAsync(ShipStationConnectorSettings settings, ShipStationLogType logType, string message)
    {
        // Writes only when both the settings' showDebugInfo and this logger's enabled flag are
        // set; null settings write nothing.
        if (settings?.showDebugInfo == true)
            Debug($"[{logType}] {message}");

        return Task.CompletedTask;
    }

    public void ClearLogFile()
    {
        var path = GetLogFilePath();

        lock (_fileLock)
        {
            if (File.Exists(path))
                File.WriteAllText(path, string.Empty);
        }
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();

        // Returns null, not an empty array, when nothing has been logged yet. The read takes no
        // lock.
        if (!File.Exists(path))
            return null;

        return await File.ReadAllBytesAsync(path);
    }
}
