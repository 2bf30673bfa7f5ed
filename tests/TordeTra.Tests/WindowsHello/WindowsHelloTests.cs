using System.Diagnostics;

namespace TordeTra.Tests.WindowsHello;

public class WindowsHelloTests
{
    [Theory]
    [InlineData("verified", 0, "OK")]
    [InlineData("canceled", 1, "FAIL")]
    [InlineData(null, 2, "Windows Hello není dostupné.")]
    public async Task ExitCodeFollowsTheVerifierAnswer(string? hello, int exitCode, string lastLine)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WindowsHello.dll"))
        {
            RedirectStandardOutput = true
        };
        start.Environment.Remove("TORDETRA_HELLO");
        if (hello != null)
            start.Environment["TORDETRA_HELLO"] = hello;

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(30_000))
            process.Kill(true);

        Assert.Equal(exitCode, process.ExitCode);
        Assert.Equal(lastLine, (await output).TrimEnd().Split('\n')[^1]);
    }
}
