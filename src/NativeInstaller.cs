/*
 * Installs the embedded native application into a per-user folder named by version and hash,
 * starts it, and waits for it to signal readiness before touching older versions. Extract writes
 * the embedded resource through a temporary file and moves it into place only after its SHA-256
 * matches NativePayload.Sha256. Once the new program has started, Main has UpgradePolicy stop
 * earlier installations and move their files into a rollback folder, then writes Start menu and
 * desktop shortcuts. The --self-test argument instead exercises Extract in a throwaway folder and
 * reports the result through the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class NativeInstaller {
    private static string Hash(string path) { return UpgradePolicy.Hash(path); }
    /// <summary>
    /// Returns the path of a verified TordaTra-Native.exe in folder. An existing copy is reused
    /// only when it is not a reparse point and its hash matches; otherwise IOException is thrown
    /// and the file is left alone.
    /// </summary>
    private static string Extract(string folder) {
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("Installation directory is a junction.");
        string path = Path.Combine(folder, "TordaTra-Native.exe");
        if (File.Exists(path)) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || Hash(path) != NativePayload.Sha256)
                throw new IOException("Existing application differs. Nothing was replaced.");
            return path;
        }
        // Writing under a random .tmp name means the final name only appears with checked content.
        // The finally block deletes the temp file whenever copying, hashing or the move fails.
        string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("native.exe"))
            using (FileStream target = File.Create(temp)) {
                if (source == null) throw new IOException("Missing native payload.");
                source.CopyTo(target);
            }
            if (Hash(temp) != NativePayload.Sha256) throw new IOException("Native payload checksum failed.");
            // After a successful move the temp name no longer exists, so the finally block has
            // nothing to delete.
            File.Move(temp, path); return path;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Exit codes are 0 for success, 1 for failure, 2 when the self-test accepted a tampered file,
    /// 3 for unexpected arguments and 4 when the test folder is not under the test root.
    /// </summary>
    [STAThread] private static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") {
            // When CE_NATIVE_TEST_ROOT is set, it replaces the temp directory as the parent of the
            // test folder.
            string root = Path.GetFullPath(Environment.GetEnvironmentVariable("CE_NATIVE_TEST_ROOT") ?? Path.GetTempPath());
            string folder = Path.GetFullPath(Path.Combine(root, "TordaTra-native-test-" + Guid.NewGuid().ToString("N")));
            if (!UpgradePolicy.IsBelow(root, folder)) return 4;
            // The first call extracts and the second must accept the identical file. Appending
            // text changes the hash, so the third call must throw IOException for the test to
            // return 0.
            try { string exe = Extract(folder); Extract(folder); File.AppendAllText(exe, "tampered");
                try { Extract(folder); return 2; } catch (IOException) { return 0; } }
            catch (Exception) { return 1; } finally { if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0) Directory.Delete(folder, true); }
        }
        if (args.Length != 0) return 3;
        // appStarted chooses which failure message the final handler shows; while it is false,
        // older versions have not been touched.
        bool appStarted = false;
        try {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string ce = Path.Combine(local, "TordaTra"); Directory.CreateDirectory(ce);
            // HasNoReparse rejects a reparse point on any folder from TordaTra up to and including
            // LocalAppData.
            if (!UpgradePolicy.HasNoReparse(local, ce)) throw new IOException("TordaTra directory is a junction.");
            // The folder name joins the version with the first 12 hex digits of the hash, for
            // example 0.5.0-1edd4da480f0.
            string installDirectory = Path.Combine(ce, "native-app", NativePayload.Version + "-" + NativePayload.Sha256.Substring(0, 12)); Directory.CreateDirectory(installDirectory);
            if (!UpgradePolicy.HasNoReparse(ce, installDirectory)) throw new IOException("Installation path is a junction.");
            string appPath = Extract(installDirectory);
            // Predecessors are collected before the new program is launched. Find skips
            // installDirectory itself, so reinstalling the same version does not retire its own
            // files.
            List<UpgradePolicy.ProgramFile> predecessors = UpgradePolicy.Find(ce, installDirectory);
            string token = Guid.NewGuid().ToString("N");
            // The random token names both the event and the argument passed to the new process.
            // Setup counts as successful only if the event is signalled within 20 seconds and the
            // process is still running afterwards.
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\TordaTra-Install-" + token))
            using (Process process = Process.Start(new ProcessStartInfo(appPath, "--installation-ready=" + token) { UseShellExecute = false, WorkingDirectory = installDirectory })) {
                if (process == null || !ready.WaitOne(20000) || process.HasExited) throw new IOException("The native application's startup check failed. Old versions were retained.");
                appStarted = true;
            }
            // Running predecessors are stopped before Retire deletes their files. Each run writes
            // its backups to a rollback folder named by version and this run's token.
            UpgradePolicy.StopVerifiedPrograms(ce, predecessors); UpgradePolicy.Retire(ce, predecessors, Path.Combine(ce, "rollback", NativePayload.Version + "-" + token));
            object shell = null, shortcut = null;
            try {
                // The WScript.Shell COM object is driven through late-bound InvokeMember calls, so
                // each shortcut property is set by name.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                string[] files = { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TordaTra Native Beta.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TordaTra Native Beta.lnk") };
                // Each shortcut is released in its own finally. An error on either link leaves the
                // loop and reaches the handler that reports incomplete shortcut creation.
                foreach (string linkPath in files) { try {
                    shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
                    shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { appPath });
                    shortcut.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { installDirectory });
                    // The ",0" suffix selects the first icon inside the executable.
                    shortcut.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { appPath + ",0" });
                    shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
                } finally { if (shortcut != null) { Marshal.FinalReleaseComObject(shortcut); shortcut = null; } } }
            } finally { if (shortcut != null) Marshal.FinalReleaseComObject(shortcut); if (shell != null) Marshal.FinalReleaseComObject(shell); }
            return 0;
        } catch (System.ComponentModel.Win32Exception error) { MessageBox.Show("Windows could not complete installation (code " + error.NativeErrorCode + "). If Application Control blocked this unsigned beta, keep protection enabled. Your accounts and compute data are preserved.", "TordaTra Native " + NativePayload.Version); return 1; }
        catch (Exception) { MessageBox.Show(appStarted ? "TordaTra " + NativePayload.Version + " started, but predecessor cleanup or shortcut creation did not complete. Your data are preserved. Any retired program files have verified backups and restore.tsv in LocalAppData/TordaTra/rollback." : "TordaTra " + NativePayload.Version + " could not start. Old versions and user data were retained. Keep Windows security protection enabled.", "TordaTra Native " + NativePayload.Version); return 1; }
    }
}
