/*
 * Exercises FileManager in a fresh temporary folder holding a five-byte file and a link named \\?\
 * that points at the root. Each test gets its own instance, so the constructor builds the folder
 * and link and sets the working folder, and Dispose removes them. The tests cover existence
 * checks, reading a captured stream, and the error event's decline-or-retry behaviour.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace FilesChecker;

public class FileManagerTests : IDisposable
{
    private const string LongPathPrefix = @"\\?\";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _link;
    private readonly string _file;
    private readonly FileManager _fileManager = new FileManager(NullLogger<FileManager>.Instance);

    public FileManagerTests()
    {
        // As stubs/long-path-root does: a link \\?\ to / in the working folder.
        Directory.CreateDirectory(_folder);
        _link = Path.Combine(_folder, LongPathPrefix);
        Directory.CreateSymbolicLink(_link, "/");
        // With the working folder set here, the relative "a.txt" resolves to the file, and a
        // prefixed absolute path resolves through the link to the root.
        Directory.SetCurrentDirectory(_folder);
        _file = Path.Combine(_folder, "a.txt");
        File.WriteAllText(_file, "hello");
    }

    public void Dispose()
    {
        File.Delete(_link);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void ChecksSizesAndCapturesFile()
    {
        Assert.True(_fileManager.IsFileExist(_file));
        Assert.True(_fileManager.IsFileExist("a.txt"));
        Assert.True(_fileManager.IsFileExist(LongPathPrefix + _file));
        Assert.False(_fileManager.IsFileExist("missing.txt"));
        // 5 is the byte count of "hello" as written by File.WriteAllText with UTF-8 and no byte
        // order mark.
        Assert.Equal(5, _fileManager.GetFileSize(_file));

        using var reader = new StreamReader(_fileManager.CaptureFile(_file));
        Assert.Equal("hello", reader.ReadToEnd());
    }

    [Fact]
    public void RethrowsAfterRetriesWhenHandlerDeclines()
    {
        int calls = 0;
        string errorPath = null;
        var started = DateTime.UtcNow;
        var askedAt = started;
        _fileManager.OnFileOperationError += (path, eventArgs) =>
        {
            calls++;
            errorPath = path;
            askedAt = DateTime.UtcNow;
        };

        // CreateNew fails because the file exists. The test expects one handler call with the
        // prefixed path, at least three seconds after the start, and the IOException to reach the
        // caller.
        Assert.Throws<IOException>(() => _fileManager.CaptureFile(_file, FileMode.CreateNew, FileAccess.Write));
        Assert.Equal(1, calls);
        Assert.Equal(LongPathPrefix + _file, errorPath);
        Assert.True(askedAt - started >= TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void RetriesWhenHandlerSetsHandled()
    {
        int calls = 0;
        _fileManager.OnFileOperationError += (path, eventArgs) =>
        {
            calls++;
            // Removing the file lets the retried CreateNew succeed.
            File.Delete(path);
            eventArgs.Handled = true;
        };

        using var stream = _fileManager.CaptureFile(_file, FileMode.CreateNew, FileAccess.Write);
        Assert.NotNull(stream);
        Assert.Equal(1, calls);
    }
}
