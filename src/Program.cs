/*
 * Checks each command-line path: a missing path is reported, otherwise the file is opened through
 * FileManager and its size printed. The exit code is 1 if any path was missing or failed with an
 * IOException, else 0. When FileManager raises its error event, a console prompt decides whether
 * the operation is retried.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace FilesChecker;

internal static class Program
{
    static int Main(string[] args)
    {
        using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
        var fileManager = new FileManager(loggerFactory.CreateLogger<FileManager>());

        // Only the exact answer "y" sets Handled and asks FileManager to retry; any other input,
        // an empty line or end of input leaves it false.
        fileManager.OnFileOperationError += (path, eventArgs) =>
        {
            Console.Write($"Cannot operate file {path}. Retry? [y/N] ");
            eventArgs.Handled = Console.ReadLine() == "y";
        };

        int result = 0;

        foreach (var path in args)
        {
            if (!fileManager.IsFileExist(path))
            {
                Console.WriteLine($"{path}: not found");
                result = 1;
                continue;
            }

            try
            {
                // The stream stays open while the size is read and is disposed at the end of the
                // block.
                using var stream = fileManager.CaptureFile(path);
                Console.WriteLine($"{path}: {fileManager.GetFileSize(path)} bytes");
            }
            catch (IOException e)
            {
                Console.WriteLine($"{path}: {e.Message}");
                result = 1;
            }
        }

        return result;
    }
}
