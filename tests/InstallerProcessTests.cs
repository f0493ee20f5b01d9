/*
 * Runs the built installer assembly under mono as a child process and checks its exit code for
 * three cases: a self-test in an empty directory, a self-test pointed at a plain file, and an
 * unknown argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Runs the built NativeInstaller.exe as a user does, under Mono here.</summary>
public class InstallerProcessTests {
    private static int Run(string arguments, string testRoot) {
        string exe = typeof(NativeInstaller).Assembly.Location;
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
        // The installer gets its working root from CE_NATIVE_TEST_ROOT, so each run stays inside
        // the given path.
        start.EnvironmentVariables["CE_NATIVE_TEST_ROOT"] = testRoot;
        using (Process process = Process.Start(start)) {
            // A hung installer fails the test after 60 seconds instead of blocking the run.
            Assert.True(process.WaitForExit(60000), "NativeInstaller.exe did not exit.");
            return process.ExitCode;
        }
    }

    [Fact]
    public void SelfTestExtractsReusesAndRefusesTamperedAppThenCleansUp() {
        string root = Path.Combine(Path.GetTempPath(), "native-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            Assert.Equal(0, Run("--self-test", root));
            // The self-test must remove everything it created, leaving the root empty.
            Assert.Empty(Directory.GetFileSystemEntries(root));
        } finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void SelfTestUnderAPlainFileFails() {
        string file = Path.GetTempFileName();
        // GetTempFileName creates the file, so the root is a file rather than a directory, and
        // exit code 1 is expected.
        try { Assert.Equal(1, Run("--self-test", file)); } finally { File.Delete(file); }
    }

    [Fact]
    public void UnexpectedArgumentsExitWithThree() {
        Assert.Equal(3, Run("--install-now", Path.GetTempPath()));
    }
}
