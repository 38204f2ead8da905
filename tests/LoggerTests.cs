using System.Text.RegularExpressions;

namespace zalvimex.eid.reader.Tests;

public class LoggerTests
{
    [Fact]
    public void LogInfoAppendsATimestampedLine()
    {
        // The Guid makes the message unique, so Single finds just this line in a log file that
        // earlier runs also wrote to.
        string message = "card read " + Guid.NewGuid();

        Logger.LogInfo(message);

        var line = File.ReadLines(Logger.GetLogFilePath()).Single(l => l.EndsWith(message));
        Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} - INFO - card read "), line);
    }

    [Fact]
    public void LogErrorWithoutTokenWritesButUploadsNothing()
    {
        using var backend = new FakeBackend();
        // Static state. No token is held here, so LogError must not call the upload endpoint.
        Logger._settings = backend.Settings;
        string message = "reader lost " + Guid.NewGuid();

        Logger.LogError(message, new InvalidOperationException("unplugged"));

        Assert.Contains(File.ReadLines(Logger.GetLogFilePath()), l => l.Contains($" -*ERROR*- {message} - unplugged"));
        Assert.Empty(backend.Requests);
    }
}
