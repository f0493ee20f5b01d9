/*
 * Identifies files from earlier TordaTra installations by file name and SHA-256, then stops their
 * running processes and moves the files into a rollback folder. Find records each matching file's
 * path and hash. StillVerified re-checks both before any process is killed or file deleted, so a
 * file replaced between steps is skipped or causes an IOException. Every path is also checked with
 * HasNoReparse, so that no folder between it and the TordaTra root is a reparse point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

internal static class UpgradePolicy {
    /// <summary>
    /// Holds the path and the hash it had when Find accepted it.
    /// </summary>
    internal sealed class ProgramFile { internal string Path; internal string Hash; }
    /// <summary>
    /// Maps file names, compared ignoring case, to every accepted hash for that name. A file
    /// qualifies only if both its name and its hash match.
    /// </summary>
    private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
        {"TordaTra-Native.exe", new string[] {"03cedc8bdc83eff502e080abfc091e33e295a00369850d7768cd438f22c29ab6", "9e5724e12c1b8ffe740d2a123f1de5e079e123a70f4781fae8b5b1e58cf01969", "c4e2b59c25a0ecc27e08449a7613074edff5c4d4f972243b2b5dac751fb48017"}},
        {"TordaTra-Chat.exe", new string[] {"5ecbaa1454a2afa81e53cbf749e77a3c40900af3ebae3e234bfc24fa7e8e6b0f", "27583e919dd3106dda7ce4d611b8a6b3458bab3013df8fedd1c10c702fa38f63"}},
        {"Microsoft.Web.WebView2.Core.dll", new string[] {"e6f54c8ce208e3797c427d01ad671b47cb25abc85604753d6ec2546d0ffef550"}},
        {"Microsoft.Web.WebView2.WinForms.dll", new string[] {"cc3d2937c350a4f5e20399855bcab4fe695a395308feb2ed67394faa6a1ae849"}},
        {"WebView2Loader.dll", new string[] {"c66e4a92fdc7a216118e43b7a5024ea2200e8c43f9310bf20d96a0084f82c5bc"}},
        {"tordatra.ico", new string[] {"0f63135b0c47d165ec9840bddb687e993457fdba5484112303b50a6d0680f71a"}}
    };
    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the same form as NativePayload.Sha256,
    /// so results compare with plain string equality.
    /// </summary>
    internal static string Hash(string path) { using (FileStream s = File.OpenRead(path)) using (SHA256 a = SHA256.Create()) return BitConverter.ToString(a.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A separator is added to the root, so a sibling such as TordaTraX does not count as below
    /// TordaTra.
    /// </summary>
    internal static bool IsBelow(string root, string path) { try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); } catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; } }
    /// <summary>
    /// Walks from path up through each parent, failing on the first reparse point and succeeding on
    /// reaching root, which is itself checked. For root C:\A and path C:\A\B\x.exe, it checks
    /// x.exe, B and A. Returns false when path is not strictly below root, and GetAttributes throws
    /// if a component is missing.
    /// </summary>
    internal static bool HasNoReparse(string root, string path) { if (!IsBelow(root, path)) return false; string topPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), current = Path.GetFullPath(path); while (current != null) { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false; if (string.Equals(current.TrimEnd(Path.DirectorySeparatorChar), topPath, StringComparison.OrdinalIgnoreCase)) return true; current = Path.GetDirectoryName(current); } return false; }
    internal static bool KnownPayload(string fileName, string hash) { string[] hashes; if (!Known.TryGetValue(fileName, out hashes)) return false; foreach (string candidate in hashes) if (string.Equals(candidate, hash, StringComparison.Ordinal)) return true; return false; }
    /// <summary>
    /// Searches the three generation folders for install directories other than currentRoot. A
    /// directory qualifies only if TordaTra-Native.exe or TordaTra-Chat.exe in it has a known hash;
    /// every known file in it with a known hash is then returned.
    /// </summary>
    internal static List<ProgramFile> Find(string ceRoot, string currentRoot) { List<ProgramFile> files = new List<ProgramFile>(); string[] generations = new string[] { "native-preview", "desktop-preview", "native-app" };
        foreach (string generation in generations) { string directory = Path.Combine(ceRoot, generation); if (!Directory.Exists(directory) || !HasNoReparse(ceRoot, directory)) continue;
            foreach (string child in Directory.GetDirectories(directory)) { if (string.Equals(Path.GetFullPath(child), Path.GetFullPath(currentRoot), StringComparison.OrdinalIgnoreCase) || !HasNoReparse(ceRoot, child)) continue;
                bool generationProof = false; string[] proofNames = new string[] {"TordaTra-Native.exe", "TordaTra-Chat.exe"};
                foreach (string proofName in proofNames) { string proofPath = Path.Combine(child, proofName); if (File.Exists(proofPath) && HasNoReparse(ceRoot, proofPath) && KnownPayload(proofName, Hash(proofPath))) generationProof = true; }
                if (!generationProof) continue;
                // Files with unknown hashes are left out, so modified files stay where they are.
                foreach (string name in Known.Keys) { string path = Path.Combine(child, name); if (File.Exists(path) && HasNoReparse(ceRoot, path)) { string h = Hash(path); if (KnownPayload(name, h)) files.Add(new ProgramFile { Path = path, Hash = h }); } } } } return files; }
    /// <summary>
    /// Re-hashes the file and requires the result to equal the hash recorded by Find, so a file
    /// changed since discovery no longer counts.
    /// </summary>
    internal static bool StillVerified(string ceRoot, ProgramFile file) { return File.Exists(file.Path) && HasNoReparse(ceRoot, file.Path) && KnownPayload(Path.GetFileName(file.Path), file.Hash) && Hash(file.Path) == file.Hash; }
    internal static void StopVerifiedPrograms(string ceRoot, List<ProgramFile> files) {
        // Processes whose main module or start time cannot be read are skipped.
        foreach (Process process in Process.GetProcesses()) { using (process) { string executable; long startTicks;
            try { executable = process.MainModule.FileName; startTicks = process.StartTime.ToUniversalTime().Ticks; } catch { continue; }
            // Only .exe entries are matched, by full path and ignoring case.
            ProgramFile file = files.Find(delegate(ProgramFile candidate) { return candidate.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && string.Equals(candidate.Path, executable, StringComparison.OrdinalIgnoreCase); });
            if (file == null || process.Id == Process.GetCurrentProcess().Id || !StillVerified(ceRoot, file)) continue;
            // CloseMainWindow gets 3 seconds. The start time and module path are then compared
            // again before Kill, so a process replaced under the same id is not killed. Kill gets
            // a further 5 seconds before IOException is thrown.
            try { process.CloseMainWindow(); if (!process.WaitForExit(3000)) { if (process.StartTime.ToUniversalTime().Ticks != startTicks || !string.Equals(process.MainModule.FileName, file.Path, StringComparison.OrdinalIgnoreCase) || !StillVerified(ceRoot, file)) throw new IOException("A predecessor process identity changed."); process.Kill(); if (!process.WaitForExit(5000)) throw new IOException("TordaTra predecessor did not stop."); } }
            catch (InvalidOperationException) { if (!process.HasExited) throw; }
        } }
    }
    /// <summary>
    /// Copies each still-verified file into rollback, confirms the copy's hash, appends a
    /// restore.tsv line, and only then deletes the original. Returns the number of files retired.
    /// </summary>
    internal static int Retire(string ceRoot, List<ProgramFile> files, string rollback) {
        if (!IsBelow(ceRoot, rollback)) throw new IOException("Rollback path outside TordaTra.");
        Directory.CreateDirectory(rollback); if (!HasNoReparse(ceRoot, rollback)) throw new IOException("Rollback directory cannot be a junction."); int index = 0;
        // Backups are numbered from 1, for example 1-TordaTra-Native.exe, which keeps same-named
        // files from different folders apart. The copy does not overwrite, so it throws if the
        // name already exists. Each restore.tsv line holds the backup name, hash and original
        // path, separated by tabs.
        foreach (ProgramFile file in files) { if (!StillVerified(ceRoot, file)) continue; string backup = Path.Combine(rollback, (index + 1) + "-" + Path.GetFileName(file.Path)); File.Copy(file.Path, backup, false); if (Hash(backup) != file.Hash || !StillVerified(ceRoot, file)) throw new IOException("Predecessor changed during backup."); File.AppendAllText(Path.Combine(rollback, "restore.tsv"), Path.GetFileName(backup) + "\t" + file.Hash + "\t" + file.Path + Environment.NewLine); File.Delete(file.Path); index++; } return index; }
}
