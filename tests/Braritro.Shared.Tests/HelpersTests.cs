/*
 * Points the desktop opener at a stub script that logs its argument, then checks that OpenBrowser
 * passed the URL through unchanged.
 */
using Braritro.Shared.Helpers;

namespace Braritro.Shared.Tests;

public class HelpersTests
{
    [Fact]
    public async Task OpenBrowser_HandsTheUrlToTheDesktopOpener()
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "xdg-open")))
            stubs = Path.GetDirectoryName(stubs)!;
        // Prepending with a colon separator makes the stub win the PATH lookup on Unix-like
        // systems.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        var log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        Environment.SetEnvironmentVariable("XDG_OPEN_STUB_LOG", log);

        ProcessHelper.OpenBrowser("http://127.0.0.1:8080/page?x=1");

        // Polls up to 100 times at 50 ms, about five seconds, until the log ends in a newline.
        for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith('\n')); i++)
            await Task.Delay(50);
        Assert.Equal(new[] { "http://127.0.0.1:8080/page?x=1" }, File.ReadAllLines(log));
        File.Delete(log);
    }
}
