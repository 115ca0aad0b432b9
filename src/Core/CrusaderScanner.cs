/*
 * Gathers Crusader findings from six sources and concatenates them in a fixed order: running
 * processes, files in common drop folders, EXE-plus-archive pairs in Downloads, UserAssist and
 * MuiCache registry entries, and Prefetch files. Each source reduces what it finds to a bare file
 * name and passes it through IsHit, so all sources share one naming rule. The process and registry
 * sources are further limited by IsUserDir to paths under user-like folders. Each source catches
 * its own exceptions and caps its output, so a failing or noisy source yields fewer findings
 * rather than stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using SiegeChecker.Models;

namespace SiegeChecker.Core;

// ===========================================================================
// CrusaderScanner
//
// Crusader (R6 aimbot + wallhack) is delivered as personal "UniqueLoader"
// builds: a random-named EXE, often dropped together with an archive.
// Builds are identified by the SHAPE of their names, not by fixed names.
//
// Name checks are built on ProcessIntel primitives:
//   IsExplicitlyIgnored -- names that are never treated as a hit
//   IsGeneratorBuild    -- generator-made build name
//   LooksWordy          -- readable multi-word name
//   LooksGenerated      -- generated-looking archive name (pair scan)
// ===========================================================================
internal static class CrusaderScanner
{
    /// <summary>
    /// Shared title for every finding here; Detection.What looks for "CRUSADER" in the title to
    /// pick its explanation.
    /// </summary>
    private const string Verdict = "Detected Crusader — This Fucker Is Cheating";

    /// <summary>
    /// Only ScanLive reads the PID-keyed wmi map, as a fallback for the executable path and as the
    /// source of the command line. Live and pair findings are Critical; disk and history findings
    /// are High.
    /// </summary>
    public static List<Detection> Scan(Dictionary<int, ProcessIntel.ProcWmi> wmi, bool deep = false)
    {
        var d = new List<Detection>();
        d.AddRange(ScanLive(wmi));          // running builds from user folders
        d.AddRange(ScanFiles());            // builds on disk in user folders
        d.AddRange(ScanPairs());            // EXE + ARCHIVE dropped together -- the UniqueLoader pair signature
        d.AddRange(ScanUserAssist());       // GUI launches -- survive binary deletion
        d.AddRange(ScanMuiCache());         // every exe ever seen by its path
        d.AddRange(ScanPrefetch());         // Prefetch keeps <PROGRAM>-<HASH>.pf after deletion
        return d;
    }

    // ---- primitive: does this filename look like a Crusader build? ----
    private static bool IsHit(string fileName) =>
        !ProcessIntel.IsExplicitlyIgnored(fileName)
        && ProcessIntel.IsGeneratorBuild(fileName)
        && !ProcessIntel.LooksWordy(fileName);

    // ------------------------------------------------------------ processes
    private static List<Detection> ScanLive(Dictionary<int, ProcessIntel.ProcWmi> wmi)
    {
        var o = new List<Detection>();
        // The scanner's own PID is skipped so it can never report itself.
        var self = Environment.ProcessId;
        foreach (var pr in SafeProcs())
        {
            int pid; string? path = null;
            try
            {
                pid = pr.Id;
                if (pid == self) { try { pr.Dispose(); } catch { } continue; }
                // Reading MainModule can throw for processes the caller may not open; the WMI path
                // for the same PID is used instead.
                try { path = pr.MainModule?.FileName; }
                catch { if (wmi.TryGetValue(pid, out var pi)) path = pi.ExePath; }
            }
            catch { try { pr.Dispose(); } catch { } continue; }
            // Every Process returned by SafeProcs is disposed on each path, here before evaluation
            // because only pid and path are needed afterwards.
            try { pr.Dispose(); } catch { }
            // The user-folder gate drops system installs. For example, C:\Program Files\x.exe is
            // skipped, while C:\Users\a\Downloads\x.exe goes on to the name check.
            if (string.IsNullOrEmpty(path) || !IsUserDir(path)) continue;
            var name = Path.GetFileName(path);
            if (!IsHit(name)) continue;
            // proc stays null when the PID is missing from the map, and the evidence then shows
            // "(n/a)" for the command line.
            wmi.TryGetValue(pid, out var proc);
            o.Add(new Detection
            {
                Category = "Crusader", Title = Verdict,
                Detail = $"Running now: {name} (PID {pid}).",
                Evidence = $"PATH: {path}\nCMD: {proc?.CommandLine ?? "(n/a)"}",
                Severity = Severity.Critical
            });
        }
        return o;
    }

    // ------------------------------------------------------------ file walk
    // Top level of the usual drop folders, plus one level of sub-folders in
    // Downloads. Stops after 150 hits.
    private static List<Detection> ScanFiles()
    {
        var o = new List<Detection>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Case-insensitive Distinct stops a folder that resolves to the same path twice from being
        // walked twice.
        var dropFolders = new[]
        {
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "Desktop"),
            Path.GetTempPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        }.Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in dropFolders)
        {
            if (!Directory.Exists(root)) continue;
            List<string> top;
            // Materialised so the list can be walked twice: once for the top-level entries and
            // once more for Downloads sub-folders.
            try { top = Directory.EnumerateFileSystemEntries(root).ToList(); }
            catch { continue; }

            foreach (var e in top)
            {
                EvalExe(e, o);
                // The check is "> 150", so the walk returns once the 151st finding is added.
                if (o.Count > 150) return o;
            }
            // Only the Downloads root gets the second pass. It takes the first 80 entries, keeps
            // those that are directories, and reads up to 80 files from each, so at most 6,400
            // extra files are looked at.
            if (root.EndsWith("Downloads", StringComparison.OrdinalIgnoreCase))
                foreach (var sub in top.Take(80))
                {
                    try { if (!Directory.Exists(sub)) continue; } catch { continue; }
                    IEnumerable<string> inner;
                    try { inner = Directory.EnumerateFiles(sub); } catch { continue; }
                    foreach (var e in inner.Take(80))
                    {
                        EvalExe(e, o);
                        if (o.Count > 150) return o;
                    }
                }
        }
        return o;
    }

    private static void EvalExe(string e, List<Detection> d)
    {
        string name;
        try
        {
            // Callers pass both files and folders, so folders are dropped here.
            if (Directory.Exists(e)) return;
            name = Path.GetFileName(e);
        }
        catch { return; }
        // Names starting with a dot are ignored before any extension or shape check.
        if (string.IsNullOrEmpty(name) || name.StartsWith(".")) return;
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
        if (!IsHit(name)) return;

        string sha = "?";
        // Files of 200 MiB (209,715,200 bytes) or more are not hashed. If the size lookup throws,
        // sha stays "?" and the SHA256 line is left out of the evidence.
        try { if (new FileInfo(e).Length < 200L * 1024 * 1024 && File.Exists(e)) sha = ProcessIntel.Sha256Of(e); }
        catch { }
        d.Add(new Detection
        {
            Category = "Crusader", Title = Verdict,
            Detail = $"On disk: {name}.",
            Evidence = $"PATH: {e}" + (sha == "?" ? "" : "\nSHA256: " + sha),
            Severity = Severity.High
        });
    }

    // ------------------------------------------------------------ EXE+ZIP pairs
    // The UniqueLoader buyer-build signature is not a NAME -- it is that BOTH
    // files are handed over together, timestamped within minutes. Pair any
    // Crusader-shaped loader EXE with a loose archive written within 45 min.
    private static List<Detection> ScanPairs()
    {
        var o = new List<Detection>();
        var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(dl)) return o;

        // Shape + ext + mtime only, no hashing.
        var f = new List<(string Path, string Name, DateTime Mtime, string Ext)>();
        try
        {
            // Only files directly in Downloads are read; sub-folders are not searched for pairs.
            foreach (var fp in Directory.EnumerateFiles(dl))
            {
                var name = Path.GetFileName(fp);
                var ext = Path.GetExtension(fp).ToLowerInvariant();
                if (ext is not (".exe" or ".zip" or ".rar" or ".7z")) continue;
                if (ProcessIntel.IsExplicitlyIgnored(name)) continue;
                // EXEs must pass IsHit, while archives only need to pass LooksGenerated.
                if (ext == ".exe" ? !IsHit(name) : !ProcessIntel.LooksGenerated(name)) continue;
                DateTime mt;
                // Local last-write time; a file whose time can't be read is left out of pairing.
                try { mt = File.GetLastWriteTime(fp); } catch { continue; }
                f.Add((fp, name, mt, ext));
            }
        }
        catch { return o; }

        var exes = f.Where(x => x.Ext == ".exe").ToList();
        var zips = f.Where(x => x.Ext != ".exe").ToList();
        // Each archive can be claimed by only one EXE, but a single EXE can claim several
        // archives. Claims go to EXEs in enumeration order.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var E in exes)
        {
            foreach (var Z in zips)
            {
                if (used.Contains(Z.Path)) continue;
                // The difference is absolute, so either file may be newer. For example, an EXE at
                // 10:00 pairs with an archive at 10:40 (40 minutes) but not with one at 10:50 (50
                // minutes).
                if (Math.Abs((E.Mtime - Z.Mtime).TotalMinutes) > 45) continue;
                used.Add(Z.Path);
                o.Add(new Detection
                {
                    Category = "Crusader", Title = Verdict,
                    Detail = $"EXE + archive dropped together: {E.Name}.",
                    Evidence = $"EXE: {E.Path}  [{E.Mtime:g}]\nZIP: {Z.Path}  [{Z.Mtime:g}]",
                    Severity = Severity.Critical
                });
                // Returns once the 11th pair is added.
                if (o.Count > 10) return o;
            }
        }
        return o;
    }

    // ------------------------------------------------------------ UserAssist
    private static List<Detection> ScanUserAssist()
    {
        var o = new List<Detection>();
        // Entries are keyed by bare executable name, case-insensitively, so the same build seen
        // under several GUID subkeys merges into one finding.
        var fam = new Dictionary<string, (List<string> paths, int count)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var ua = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
            if (ua is null) return o;
            foreach (var g in ua.GetSubKeyNames())
            {
                // Only subkeys whose names start with "{" are opened for their Count values.
                if (!g.StartsWith("{")) continue;
                RegistryKey? cnt = null;
                try { cnt = ua.OpenSubKey(g + @"\Count"); } catch { continue; }
                if (cnt is null) continue;
                try
                {
                    foreach (var v in cnt.GetValueNames())
                    {
                        // Value names are stored ROT13-encoded; decoding them gives back the
                        // readable path.
                        var p = Rot13(v);
                        if (p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!IsUserDir(p)) continue;
                        // Takes the text after the last slash or backslash. When there is none,
                        // LastIndexOfAny gives -1, and adding 1 starts the slice at 0, which keeps
                        // the whole string.
                        var raw = p[Math.Max(0, p.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
                        // Drops anything after a ';' so only the file name reaches IsHit.
                        raw = raw.Split(';')[0].Trim();
                        if (!IsHit(raw)) continue;
                        int runCount = 0;
                        // The run count is read as a 32-bit integer at byte offset 4, and only
                        // when the binary value has at least 8 bytes; otherwise it stays 0 and the
                        // "~Nx" suffix is omitted.
                        try { if (cnt.GetValue(v) is byte[] b && b.Length >= 8) runCount = BitConverter.ToInt32(b, 4); } catch { }
                        if (!fam.TryGetValue(raw, out var e)) fam[raw] = e = (new List<string>(), 0);
                        if (e.paths.Count < 4 && !e.paths.Contains(p, StringComparer.OrdinalIgnoreCase)) e.paths.Add(p);
                        // Across duplicate entries, the highest run count is kept.
                        if (runCount > e.count) e.count = runCount;
                        // e is a tuple copy, so the updated count must be written back or it would
                        // be lost.
                        fam[raw] = e;
                        // This only leaves the current Count key; later keys can still add names,
                        // and Take(20) below limits the output to 20.
                        if (fam.Count > 20) break;
                    }
                }
                catch { }
                finally { try { cnt.Dispose(); } catch { } }
            }
        }
        catch { }
        foreach (var kv in fam.Take(20))
            o.Add(new Detection
            {
                Category = "Crusader", Title = Verdict,
                Detail = $"Ran here before: {kv.Key}" + (kv.Value.count > 0 ? $" (~{kv.Value.count}x)" : "") + ".",
                Evidence = string.Join("\n", kv.Value.paths.Take(4)),
                Severity = Severity.High
            });
        return o;
    }

    // ------------------------------------------------------------ MuiCache
    private static List<Detection> ScanMuiCache()
    {
        var o = new List<Detection>();
        var fam = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
            if (k is null) return o;
            foreach (var vn in k.GetValueNames())
            {
                var p = vn;
                // Strips the value-name suffix. For example, "C:\Users\a\x.exe.FriendlyAppName"
                // becomes "C:\Users\a\x.exe".
                foreach (var suf in new[] { ".FriendlyAppName", ".ApplicationCompany" })
                    if (p.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) p = p[..^suf.Length];
                if (p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!IsUserDir(p)) continue;
                // Same name extraction as the UserAssist scan: text after the last slash, cut at
                // ';', then trimmed.
                var raw = p[Math.Max(0, p.LastIndexOfAny(new[] { '\\', '/' }) + 1)..].Split(';')[0].Trim();
                if (!IsHit(raw)) continue;
                if (!fam.TryGetValue(raw, out var l)) fam[raw] = l = new List<string>();
                if (l.Count < 4 && !l.Contains(p, StringComparer.OrdinalIgnoreCase)) l.Add(p);
                // Each name keeps up to 4 distinct paths; Take(20) below caps the findings at 20.
                if (fam.Count > 20) break;
            }
        }
        catch { }
        foreach (var kv in fam.Take(20))
            o.Add(new Detection
            {
                Category = "Crusader", Title = Verdict,
                Detail = $"Opened here before: {kv.Key}.",
                Evidence = string.Join("\n", kv.Value.Take(4)),
                Severity = Severity.High
            });
        return o;
    }

    // ------------------------------------------------------------ Prefetch
    private static List<Detection> ScanPrefetch()
    {
        var o = new List<Detection>();
        try
        {
            var pf = @"C:\Windows\Prefetch";
            if (!Directory.Exists(pf)) return o;
            foreach (var f in Directory.EnumerateFiles(pf, "*.pf"))
            {
                var name = Path.GetFileNameWithoutExtension(f); // NAME.EXE-HASH: the hash follows the last '-'
                // For example, "TOOL.EXE-0011AABB" is cut at the last '-' to "TOOL.EXE", and then
                // loses its extension to become "TOOL", so IsHit checks "TOOL.exe".
                var stem = Path.GetFileNameWithoutExtension(name.Contains('-') ? name[..name.LastIndexOf('-')] : name);
                if (!IsHit(stem + ".exe")) continue;
                o.Add(new Detection
                {
                    Category = "Crusader", Title = Verdict,
                    Detail = $"Ran here before: {stem}.exe.",
                    Evidence = f,
                    Severity = Severity.High
                });
                // Stops after the 11th finding.
                if (o.Count > 10) break;
            }
        }
        catch { }
        return o;
    }

    // ------------------------------------------------------------ helpers
    private static bool IsUserDir(string p)
    {
        try
        {
            // Plain substring match on the lowercased path. Only backslash-delimited segments
            // count, so a path written with forward slashes doesn't match; a null path throws and
            // is reported as false.
            var l = p.ToLowerInvariant();
            return l.Contains(@"\users\") || l.Contains(@"\temp\") || l.Contains(@"\downloads\") || l.Contains(@"\appdata\");
        }
        catch { return false; }
    }

    /// <summary>
    /// Rotates ASCII letters by 13 and leaves every other character unchanged, so 'a' becomes 'n'
    /// and 'N' becomes 'A'; applying it twice gives back the input.
    /// </summary>
    private static string Rot13(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch is >= 'a' and <= 'z') sb.Append((char)('a' + (ch - 'a' + 13) % 26));
            else if (ch is >= 'A' and <= 'Z') sb.Append((char)('A' + (ch - 'A' + 13) % 26));
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    private static List<Process> SafeProcs()
    {
        // A single snapshot of processes; the caller owns and disposes each Process, and a failed
        // listing gives an empty list.
        try { return Process.GetProcesses().ToList(); }
        catch { return new List<Process>(); }
    }
}
