/*
 * Creates dummy files beside the test assembly and checks what ClearOldVersion and
 * SelfUpdate.CleanupHelper remove. Both must delete a copy named "<assembly>.<32 hex
 * digits>.updater.exe" while leaving ".backup.updater.exe" and the assembly itself.
 */
using System;
using System.IO;
using DrariVex.Control;
using Xunit;

namespace DrariVex.Tests;

public class OldVersionTests
{
    /// <summary>
    /// Taken from the assembly that holds Functions, which is the executing assembly whose folder
    /// ClearOldVersion scans.
    /// </summary>
    private static readonly string Patcher = Path.GetFullPath(typeof(Functions).Assembly.Location);

    private static string Beside(string suffix)
    {
        string path = Patcher + suffix;
        File.WriteAllText(path, "old");
        return path;
    }

    [Fact]
    public void ClearOldVersionDeletesOnlyUpdaterCopies()
    {
        string copy = Beside("." + Guid.NewGuid().ToString("N") + ".updater.exe");
        // This name also matches the "*.updater.exe" search pattern, so it survives only through
        // the stricter related-path check.
        string unrelated = Beside(".backup.updater.exe");
        try
        {
            Functions.ClearOldVersion();
            Assert.False(File.Exists(copy));
            Assert.True(File.Exists(unrelated));
            Assert.True(File.Exists(Patcher));
        }
        finally { File.Delete(copy); File.Delete(unrelated); }
    }

    [Fact]
    public void CleanupHelperDeletesOnlyTheNamedHelperOfAnExitedProcess()
    {
        string pid = StartTests.ExitedProcessId().ToString();
        string helper = Beside("." + Guid.NewGuid().ToString("N") + ".updater.exe");
        string unrelated = Beside(".backup.updater.exe");
        try
        {
            SelfUpdate.CleanupHelper(new[] { SelfUpdate.CleanupArgument, pid, "0", helper });
            SelfUpdate.CleanupHelper(new[] { SelfUpdate.CleanupArgument, pid, "0", unrelated });
            Assert.False(File.Exists(helper));
            Assert.True(File.Exists(unrelated));
        }
        finally { File.Delete(helper); File.Delete(unrelated); }
    }
}
