/*
 * Checks Program.WaitForPreviousInstance. It must accept no arguments or the id of another process
 * that has already exited, and refuse a non-numeric id or the test's own id.
 */
using System.Diagnostics;
using Xunit;

namespace DrariVex.Tests;

public class StartTests
{
    internal static int ExitedProcessId()
    {
        // Running /bin/true ties this helper to Unix-like systems; waiting for exit ensures the
        // returned id belongs to a finished process.
        using (Process process = Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.Id;
        }
    }

    [Fact]
    public void WaitForPreviousInstanceAcceptsOnlyAnotherProcessId()
    {
        Assert.True(Program.WaitForPreviousInstance(new string[0]));
        Assert.True(Program.WaitForPreviousInstance(new[] { "--wait-for-process", ExitedProcessId().ToString() }));
        Assert.False(Program.WaitForPreviousInstance(new[] { "--wait-for-process", "abc" }));
        Assert.False(Program.WaitForPreviousInstance(new[] { "--wait-for-process", Process.GetCurrentProcess().Id.ToString() }));
    }
}
