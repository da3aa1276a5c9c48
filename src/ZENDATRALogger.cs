using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// Writes log entries to a dedicated file
/// </summary>
public class ZENDATRALogger
{
    private const long MaxLogFileBytes = 10L * 1024L * 1024L;

    private readonly bool _showDebugInfo;

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    /// <summary>
    /// The log file path (built from the system name -- once per process)
    /// </summary>
    private static string? _logFile;

    private static string GetLogFileName()
    {
        if (_logFile == null)
        {
            var fileName = PluginLog.SystemName.Replace(".", "_");
            if (fileName.Length == 0)
                fileName = "KlarnaCheckout";

            _logFile = EngineContext.Current.Resolve<INopFileProvider>()
                .MapPath("/" + fileName + ".log");
        }

        return _logFile;
    }

    /// <summary>
    /// Writes a message to the log file when debug info is on
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            //Nothing is recorded when debug info is off
            if (_showDebugInfo is false)
                return;

            message = $"{DateTime.Now:G} {Environment.NewLine} {message}";

            await _logFileLock.WaitAsync();
            try
            {
                var logFile = new FileInfo(GetLogFileName());

                //Start over once the file exceeds the size limit
                if (logFile.Exists)
                    if (logFile.Length > MaxLogFileBytes)
                        logFile.Delete();

                await using var fs = new FileStream(logFile.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                await using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _logFileLock.Release();
            }
        }
        catch
        {
            //Logging must never break the caller
        }
    }

    /// <summary>
    /// Deletes the log file
    /// </summary>
    public void ClearLogFile()
    {
        _logFileLock.Wait();
        try
        {
            var logFile = new FileInfo(GetLogFileName());
            if (logFile.Exists)
                logFile.Delete();
        }
        catch
        {
            //Ignore
        }
        finally
        {
            _logFileLock.Release();
        }
    }

    /// <summary>
    /// Gives back the log file path
    /// </summary>
    public string GetLogFilePath() => GetLogFileName();

    /// <summary>
    /// Reads the log file bytes; null if not written yet or unreadable
    /// </summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        await _logFileLock.WaitAsync();
        try
        {
            var file = GetLogFileName();
            if (!System.IO.File.Exists(file))
                return null;

            return await System.IO.File.ReadAllBytesAsync(file);
        }
        catch
        {
            return null;
        }
        finally
        {
            _logFileLock.Release();
        }
    }

    /// <summary>
    /// Serialises access to the log file
    /// </summary>
    private static readonly SemaphoreSlim _logFileLock = new(1, 1);
}
