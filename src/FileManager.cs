/*
 * Opens files and reads file facts through the Windows long-path form. Every public method first
 * turns the path into the \\?\ form. CaptureFile passes the stream creation to
 * HandleFileExceptions, which retries on IOException and then lets OnFileOperationError
 * subscribers choose between another round of retries and a rethrow.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace FilesChecker;

internal class FileManager
{
    private const string LongPathPrefix = @"\\?\";
    private const int MaxNumberOfRetries = 3;
    private const int DelayOnRetry = 1_000;

    /// <summary>
    /// Raised after retries run out; a handler that sets Handled to true starts a new round of
    /// retries instead of a rethrow.
    /// </summary>
    public event Action<string, HandledEventArgs> OnFileOperationError;
    private readonly ILogger _logger;

    public FileManager(ILogger<FileManager> logger)
    {
        _logger = logger;
    }

    public bool IsFileExist(string path)
    {
        return File.Exists(GetFullLongPath(path));
    }

    public long GetFileSize(string path)
    {
        var fileInfo = new FileInfo(GetFullLongPath(path));

        return fileInfo.Length;
    }

    public FileStream CaptureFile(string path, FileMode fileMode = FileMode.Open,
        FileAccess fileAccess = FileAccess.Read, FileShare fileShare = FileShare.Read)
    {
        FileStream fs = null;
        // The lambda writes the stream from the successful attempt into fs; if the error is
        // rethrown, nothing is returned.
        HandleFileExceptions(p => { fs = new FileStream(p, fileMode, fileAccess, fileShare); }, path);

        return fs;
    }

    private void HandleFileExceptions(Action<string> fileAction, string path)
    {
        path = GetFullLongPath(path);

        int count = 0;

        while (true)
        {
            try
            {
                fileAction.Invoke(path);
                break;
            }
            catch (IOException e)
            {
                // With count starting at zero, the action runs up to four times, one second apart,
                // before the event is raised.
                if (count < MaxNumberOfRetries)
                {
                    count++;
                    Thread.Sleep(DelayOnRetry);
                    continue;
                }

                _logger.LogInformation(e, "File operation error {PATH}", path);

                var eventArgs = new HandledEventArgs();
                OnFileOperationError?.Invoke(path, eventArgs);

                if (eventArgs.Handled)
                {
                    _logger.LogDebug("Retry to operate file {PATH} again", path);
                    // Resetting the count gives another full set of three retries.
                    count = 0;
                }
                else
                {
                    _logger.LogWarning("Failed to operate file {PATH}", path);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// For example, C:\data\a.txt becomes \\?\C:\data\a.txt.
    /// </summary>
    private static string GetFullLongPath(string path)
    {
        // Paths already carrying the prefix are passed through unchanged, since GetFullPath would
        // not accept them as given here.
        // A share path \\server\share takes the form \\?\UNC\server\share.
        return path.StartsWith(LongPathPrefix)
            ? path
            : LongPathPrefix + Regex.Replace(Path.GetFullPath(path), @"^\\\\", @"UNC\");
    }
}
