/*
 * Tests the upgrade rules directly, each test in its own TordaTra folder under a unique temp
 * parent that Dispose deletes. Test files hold a random Guid, so their hashes are new. MakeKnown
 * appends each hash to the private static Known table by reflection. Because that table is static,
 * added hashes stay in it for the rest of the process, but the unique contents keep them from
 * matching files in other tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>
/// The rules the install job rests on, called as NativeInstaller calls them. Each test works in a
/// fresh TordaTra root and makes its own files known by adding their hashes to UpgradePolicy.Known.
/// </summary>
public class UpgradePolicyTests : IDisposable {
    private readonly string root = Path.Combine(Path.GetTempPath(), "native-policy-" + Guid.NewGuid().ToString("N"), "TordaTra");

    public void Dispose() { Directory.Delete(Path.GetDirectoryName(root), true); }

    private string Write(string relativePath, string content) {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Indexing known[name] throws if the file name is not already a key, so only file names
    /// already in Known can be made known.
    /// </summary>
    private static string MakeKnown(string path) {
        string hash = UpgradePolicy.Hash(path);
        Dictionary<string, string[]> known = (Dictionary<string, string[]>)typeof(UpgradePolicy).GetField("Known", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string name = Path.GetFileName(path);
        // The array is replaced with a longer copy, because arrays cannot grow in place.
        known[name] = known[name].Concat(new[] { hash }).ToArray();
        return hash;
    }

    [Fact]
    public void FindListsOnlyKnownFilesOfOlderVerifiedInstalls() {
        string old = Write("native-app/0.4.0-old/TordaTra-Native.exe", "old " + Guid.NewGuid());
        string oldHash = MakeKnown(old);
        Write("native-app/0.4.0-old/settings.json", "{}");
        Write("desktop-preview/other/TordaTra-Native.exe", "unknown " + Guid.NewGuid());
        MakeKnown(Write("desktop-preview/other/tordatra.ico", "icon " + Guid.NewGuid()));
        MakeKnown(Write("native-app/0.5.0-current/TordaTra-Native.exe", "current " + Guid.NewGuid()));

        // The second argument names the current install folder, whose executable must not be
        // listed even though it is known.
        List<UpgradePolicy.ProgramFile> found = UpgradePolicy.Find(root, Path.Combine(root, "native-app", "0.5.0-current"));

        // The unknown settings.json is expected to be excluded. The known icon is also expected to
        // be excluded, because the executable beside it is unknown.
        UpgradePolicy.ProgramFile only = Assert.Single(found);
        Assert.Equal(old, only.Path);
        Assert.Equal(oldHash, only.Hash);
    }

    [Fact]
    public void RetireBacksUpEachVerifiedFileThenDeletesItAndSkipsChangedOnes() {
        string first = Write("native-app/a/TordaTra-Native.exe", "a " + Guid.NewGuid());
        string second = Write("desktop-preview/b/TordaTra-Native.exe", "b " + Guid.NewGuid());
        string changed = Write("native-preview/c/TordaTra-Native.exe", "c " + Guid.NewGuid());
        MakeKnown(first); MakeKnown(second); MakeKnown(changed);
        List<UpgradePolicy.ProgramFile> found = UpgradePolicy.Find(root, Path.Combine(root, "native-app", "current"));
        Assert.Equal(3, found.Count);
        // Changing the file after Find makes its hash differ from the recorded one, so Retire must
        // skip it and return 2, not 3.
        File.AppendAllText(changed, "changed after Find");
        string rollback = Path.Combine(root, "rollback", "0.5.0-token");

        Assert.Equal(2, UpgradePolicy.Retire(root, found, rollback));

        // Each restore.tsv row holds the backup file name, the recorded hash and the original
        // path, separated by tabs.
        string[][] rows = File.ReadAllLines(Path.Combine(rollback, "restore.tsv")).Select(line => line.Split('\t')).ToArray();
        Assert.Equal(new[] { "1-TordaTra-Native.exe", "2-TordaTra-Native.exe" }, rows.Select(fields => fields[0]));
        // The paths are compared sorted, so the test does not depend on the order Find returns
        // them in.
        Assert.Equal(new[] { first, second }.OrderBy(p => p), rows.Select(fields => fields[2]).OrderBy(p => p));
        foreach (string[] fields in rows) {
            Assert.Equal(found.Single(f => f.Path == fields[2]).Hash, fields[1]);
            // The backup copy must hash to the recorded value, which shows it was copied before
            // the original was deleted.
            Assert.Equal(fields[1], UpgradePolicy.Hash(Path.Combine(rollback, fields[0])));
            Assert.False(File.Exists(fields[2]));
        }
        Assert.True(File.Exists(changed));
        string outside = Path.Combine(Path.GetDirectoryName(root), "rollback");
        // A rollback folder outside the root must throw IOException, and it must not be created.
        Assert.Throws<IOException>(() => UpgradePolicy.Retire(root, found, outside));
        Assert.False(Directory.Exists(outside));
    }

    [Fact]
    public void PathsThroughLinksSiblingsOrOutsideTheRootAreRefused() {
        string outside = Path.Combine(Path.GetDirectoryName(root), "elsewhere");
        Directory.CreateDirectory(Path.Combine(outside, "sub"));
        Directory.CreateDirectory(Path.Combine(root, "plain", "sub"));
        // The symlink is made with the Unix ln command, so this test needs a Unix-like system.
        using (Process link = Process.Start(new ProcessStartInfo("ln", "-s \"" + outside + "\" \"" + Path.Combine(root, "link") + "\"") { UseShellExecute = false })) {
            link.WaitForExit();
            Assert.Equal(0, link.ExitCode);
        }

        Assert.True(UpgradePolicy.HasNoReparse(root, Path.Combine(root, "plain", "sub")));
        Assert.False(UpgradePolicy.HasNoReparse(root, Path.Combine(root, "link", "sub")));
        Assert.False(UpgradePolicy.HasNoReparse(root, outside));
        Assert.True(UpgradePolicy.IsBelow(root, Path.Combine(root, "plain")));
        // root + "X" shares the root's text prefix but is a sibling folder, so a plain
        // string-prefix match would wrongly accept it.
        Assert.False(UpgradePolicy.IsBelow(root, root + "X"));
    }
}
