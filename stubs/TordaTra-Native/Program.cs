// Stand-in for the installed app (TordaTra-Native.exe), which is not in this repository. It only
// answers the installer's readiness handshake and then stays open as a plain window.
using System;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread] private static void Main(string[] args) {
        const string prefix = "--installation-ready=";
        if (args.Length == 1 && args[0].StartsWith(prefix, StringComparison.Ordinal))
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\TordaTra-Install-" + args[0].Substring(prefix.Length))) ready.Set();
        Application.Run(new Form { Text = "TordaTra Native" });
    }
}
