/*
 * Writes timestamped messages to one log file under /Logs, but only when debug output is enabled,
 * and also clears, reads and reports the path of that file. Before each write it checks the size
 * and moves a file over 10 MB to an archive. One static semaphore serializes appending, rotating,
 * deleting and reading across all instances. The path is resolved through the engine's file
 * provider on first use and then cached statically.
 */
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Tax.TaxJar.Logger;

public class ZENDATRALogger(bool showDebugInfo = false)
{
    #region Fields

    private const long _maxFileSizeBytes = 10 * 1024 * 1024; // 10 MB

    private readonly bool _showDebugInfo = showDebugInfo;

    /// <summary>
    /// Static, so every logger instance waits on the same lock; the count of 1 admits one holder at
    /// a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);
    private static string _logFilePath;

    #endregion

    #region Methods

    private static string ResolveLogFilePath()
    {
        // After the first call, the provider lookup and directory creation are skipped.
        if (_logFilePath != null)
            return _logFilePath;

        // If removing the prefix leaves nothing, "_" is used so the file name is not just
        // "thg_.txt".
        var systemName = TaxJarDefaults.SystemName.Replace("MelveVo", string.Empty);
        if (string.IsNullOrEmpty(systemName))
            systemName = "_";

        _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath("/Logs/thg_" + systemName + ".txt");
        // Creates the folder if it is absent, so opening the file in Append mode does not fail on
        // a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));

        return _logFilePath;
    }

    private static string GetArchivePath()
    {
        // ChangeExtension replaces ".txt", so thg_X.txt becomes thg_X.old.txt.
        return Path.ChangeExtension(ResolveLogFilePath(), ".old.txt");
    }

    /// <summary>
    ///     Log a message to the file, with current datetime
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            // With debug info off, nothing is written and the lock is never taken.
            if (!_showDebugInfo)
                return;

            // Produces the timestamp line, the message and a blank line; WriteLineAsync then adds
            // one more newline.
            message = string.Format("{0}{2}{1}{2}{2}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), message, Environment.NewLine);

            await _semaphore.WaitAsync();
            try
            {
                var file = new FileInfo(ResolveLogFilePath());

                // The size check runs before the write, so a file can pass 10 MB by one message;
                // overwriting keeps at most one archive.
                if (file.Exists && file.Length > _maxFileSizeBytes)
                    File.Move(file.FullName, GetArchivePath(), true);

                // These sharing flags let another process read or delete the file while it is open
                // here.
                await using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                await using StreamWriter sw = new(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    ///     Clear log file and its archive
    /// </summary>
    public async Task<string> ClearLogFileAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            var fileNames = new[] { ResolveLogFilePath(), GetArchivePath() };

            foreach (var fileName in fileNames)
                if (File.Exists(fileName))
                    File.Delete(fileName);

            // An empty string means success; any failure returns the exception message instead.
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    ///     Get log file name
    /// </summary>
    /// <returns>File path</returns>
    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    /// <summary>
    ///     Get log file path
    /// </summary>
    /// <returns>File path</returns>
    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }

    public async Task<(byte[] Data, string ErrorMessage)> ReadAllBytesAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            var path = ResolveLogFilePath();

            // A missing file returns null data with an empty error, unlike a failure, which
            // carries a message.
            if (!File.Exists(path))
                return (null, string.Empty);

            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using MemoryStream ms = new();
            await fs.CopyToAsync(ms);
            return (ms.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    #endregion
}
