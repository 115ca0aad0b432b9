/*
 * Searches for a fixed list of file names in four places: running processes, files under user
 * folders (plus drive-level folders in deep mode), Run and RunOnce registry values with the
 * Startup folders, and Prefetch records. Scan performs the process and disk steps itself, sharing
 * one Stopwatch, time budget and directory counter across every ScanDirFor call, then appends
 * ScanPersistence and ScanPrefetch results. The caller's WMI map keyed by PID supplies path, start
 * time, command line and parent, with a Toolhelp parent map as fallback. The Clean entry depends
 * only on the disk search, not on processes, autoruns or Prefetch.
 */
namespace SiegeChecker.Core;

using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SiegeChecker.Models;

/// <summary>
/// Hunts the cheat loader by its known file names: running processes, files in user-writable
/// folders, autorun entries and Prefetch execution traces.
/// </summary>
internal static class LoaderScanner
{
    /// <summary>
    /// Processes, disk files and Startup folders match these names exactly and case-insensitively;
    /// autorun values match them as substrings; Prefetch turns each name without its extension into
    /// a file pattern.
    /// </summary>
    static readonly string[] ExactTargets = { "eRpC2HXSfK.exe", "sbkTK1pnTv.zip", "loader.exe" };

    public static List<Detection> Scan(Dictionary<int, ProcessIntel.ProcWmi> wmi, bool deep)
    {
        var d = new List<Detection>();
        var procs = SafeProcs();
        var parent = ProcessIntel.GetParentMapToolhelp();

        // 1) Running loader processes — every active loader is reported.
        foreach (var p in procs)
        {
            string name = ""; int pid = -1;
            // Reading Id or ProcessName can throw if the process has exited; the object is
            // disposed and skipped.
            try { pid = p.Id; name = p.ProcessName + ".exe"; } catch { try { p.Dispose(); } catch { } continue; }
            foreach (var t in ExactTargets)
            {
                if (!string.Equals(name, t, StringComparison.OrdinalIgnoreCase)) continue;
                wmi.TryGetValue(pid, out var w);
                // MainModule can throw, for example on access denied; the WMI path is used
                // instead, and the path stays empty when neither exists.
                string path = ""; try { path = p.MainModule?.FileName ?? w?.ExePath ?? ""; } catch { path = w?.ExePath ?? ""; }
                // "?" marks a process whose image file could not be located for hashing.
                string hash = !string.IsNullOrEmpty(path) && File.Exists(path) ? ProcessIntel.Sha256Of(path) : "?";
                d.Add(new Detection
                {
                    Category = "Loaders",
                    Title = $"ACTIVE loader process: {t} (PID {pid})",
                    Detail = $"Exact loader filename is RUNNING. Started {w?.Creation?.ToString("g") ?? "unknown"}. Kill + quarantine immediately.",
                    Evidence = $"PATH: {path}\nSHA256: {hash}\nCMD: {w?.CommandLine ?? "(n/a)"}\nParent: {ProcessIntel.GetProcessName(w?.Ppid ?? parent.GetValueOrDefault(pid, -1))}",
                    Severity = Severity.Critical
                });
                // One detection per process, since a name can equal only one target.
                break;
            }
            try { p.Dispose(); } catch { }
        }

        // 2) Loader files across user-writable folders: a depth-bounded, time-budgeted walk.
        var searchRoots = BuildSearchRoots(deep);
        var foundFiles = new List<string>();
        var sw = Stopwatch.StartNew();
        int nodes = 0;
        // The budget in seconds is shared by every root and target, so later roots are skipped
        // once earlier walks use it up.
        double budget = deep ? 60.0 : 20.0;
        // Overlapping roots such as the profile and its Downloads folder are still walked
        // separately, so a file can be found twice; the Distinct at the report loop removes
        // repeats.
        foreach (var r in searchRoots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (sw.Elapsed.TotalSeconds > budget) break;
            if (Directory.Exists(r))
            {
                // One walk per target name, so each root is traversed three times; depth limit 4
                // in deep mode, otherwise 3.
                try { foreach (var t in ExactTargets) ScanDirFor(r, t, foundFiles, deep ? 4 : 3, ref nodes, sw, budget); }
                catch { }
            }
        }

        foreach (var f in foundFiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var fi = new FileInfo(f);
                // Zip files are not hashed; other files show the first 32 hex characters of their
                // SHA-256 followed by an ellipsis.
                var hash = fi.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                    ? "(zip — hash skipped for speed)" : ProcessIntel.Sha256Of(f).Substring(0, Math.Min(32, ProcessIntel.Sha256Of(f).Length)) + "…";
                bool exactObf = Path.GetFileName(f).Equals("eRpC2HXSfK.exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).Equals("sbkTK1pnTv.zip", StringComparison.OrdinalIgnoreCase);
                // 100 MiB is 104,857,600 bytes; the two exact names stay Critical at any size,
                // while loader.exe drops from High to Low above this size.
                bool oversized = fi.Length > 100L * 1024 * 1024;
                d.Add(new Detection
                {
                    Category = "Loaders",
                    Title = "Loader file on disk: " + Path.GetFileName(f),
                    Detail = (exactObf ? "EXACT obfuscated loader filename" : "Generic loader.exe")
                             + $" found. Size {fi.Length / 1024.0:F1} KB, modified {fi.LastWriteTime:g}."
                             + (oversized && !exactObf ? " Oversized for a cheat loader — likely a bundled component; name match only." : ""),
                    Evidence = $"PATH: {f}\nSHA256: {hash}",
                    Severity = exactObf ? Severity.Critical : oversized ? Severity.Low : Severity.High
                });
            }
            catch { }
        }
        // Based only on files found on disk; the evidence lists at most the first six roots.
        if (foundFiles.Count == 0)
            d.Add(new Detection
            {
                Category="Loaders",
                Title=$"No loader files in {nodes} scanned dirs",
                Detail="Searched user profile + downloads + temp for: " + string.Join(", ", ExactTargets) + ".",
                Evidence="Roots: " + string.Join(" | ", searchRoots.Take(6)),
                Severity=Severity.Clean
            });

        // 3) Persistence autoruns that execute a loader.
        d.AddRange(ScanPersistence());

        // 4) Prefetch execution proof — even deleted loaders leave .pf traces of RUNNING.
        d.AddRange(ScanPrefetch());

        return d;
    }

    static List<Process> SafeProcs() { try { return Process.GetProcesses().ToList(); } catch { return new(); } }

    /// <summary>
    /// If building throws, for example when listing C:\ is denied, the roots added so far are kept;
    /// roots that do not exist are filtered out at the end.
    /// </summary>
    static List<string> BuildSearchRoots(bool deep)
    {
        var roots = new List<string>();
        try
        {
            // User-writable roots where downloaded droppers land.
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop"));
            roots.Add(Path.GetTempPath());
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)); // = roaming
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            roots.Add("C:\\ProgramData");
            // Deep mode adds the drive root and every top-level folder outside Windows / Program Files.
            if (deep)
            {
                roots.Add("C:\\");
                foreach (var dd in Directory.GetDirectories("C:\\"))
                    if (!dd.StartsWith("C:\\Windows", StringComparison.OrdinalIgnoreCase) && !dd.StartsWith("C:\\Program Files", StringComparison.OrdinalIgnoreCase))
                        roots.Add(dd);
            }
        } catch { }
        return roots.Where(Directory.Exists).ToList();
    }

    // Breadth-first walk from root up to maxDepth, collecting files named fileName.
    // Stops when the time budget runs out or more than 40 files were found.
    static void ScanDirFor(string root, string fileName, List<string> found, int maxDepth, ref int dirs, Stopwatch sw, double budgetSec)
    {
        // The visited set is per call, so a directory reached from another root or for another
        // target is walked again; dirs keeps counting across calls through ref.
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((root, 0));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (queue.Count > 0)
        {
            if (sw.Elapsed.TotalSeconds > budgetSec) return;

            var (dir, depth) = queue.Dequeue();
            // Root is depth 0; with maxDepth 3, subfolders are queued down to depth 3 and files
            // are listed at every level up to it.
            if (depth > maxDepth || !visited.Add(dir)) continue;

            dirs++;
            try
            {
                var direct = Path.Combine(dir, fileName);
                // The direct check and the enumeration below both see the same file; the Contains
                // test keeps it only once.
                if (File.Exists(direct)) found.Add(direct);

                IEnumerable<string> files = Enumerable.Empty<string>();
                // An unreadable directory is skipped; continue also bypasses the found-count check
                // for that step.
                try { files = Directory.EnumerateFiles(dir); } catch { continue; }

                foreach (var file in files)
                {
                    var nm = Path.GetFileName(file);
                    if (nm.Equals(fileName, StringComparison.OrdinalIgnoreCase) && !found.Contains(file, StringComparer.OrdinalIgnoreCase))
                        found.Add(file);
                }

                if (depth < maxDepth)
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        var nm = Path.GetFileName(sub);
                        // Folders named Windows and names starting with "$", such as $Recycle.Bin,
                        // are never queued.
                        if (!nm.Equals("Windows", StringComparison.OrdinalIgnoreCase) && !nm.StartsWith("$"))
                            queue.Enqueue((sub, depth + 1));
                    }
                }
            }
            catch { }

            // found is shared across calls, so once it exceeds 40, each later call processes only
            // its root directory before returning.
            if (found.Count > 40) return;
        }
    }

    static bool IsUserDir(string path)
    {
        var l = path.ToLowerInvariant();
        return l.Contains("\\users\\") || l.Contains("\\downloads\\") || l.Contains("\\temp\\") || l.Contains("\\appdata\\");
    }

    static List<Detection> ScanPersistence()
    {
        var d = new List<Detection>();
        var runKeys = new[]
        {
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce",
            "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run"
        };
        // Three keys under both HKCU and HKLM give six locations; a value naming two targets
        // yields two detections.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var k in runKeys)
            {
                try
                {
                    using var key = hive.OpenSubKey(k);
                    if (key is null) continue;
                    foreach (var valueName in key.GetValueNames())
                    {
                        var value = key.GetValue(valueName)?.ToString();
                        if (string.IsNullOrEmpty(value)) continue;
                        foreach (var t in ExactTargets)
                        {
                            // Substring match: a value containing "myloader.exe" also matches the
                            // target "loader.exe".
                            if (value.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            d.Add(new Detection
                            {
                                Category = "Loaders",
                                Title = "Persistence points at loader: " + t,
                                Detail = "Autorun value '" + valueName + "' references the loader — survives reboot.",
                                Evidence = $"{hive.Name}\\{k} :: {valueName} = {value}",
                                Severity = Severity.Critical
                            });
                        }
                    }
                }
                catch { }
            }
        }

        try
        {
            // Only an exact file name in a Startup folder is detected, not a shortcut pointing at
            // it.
            foreach (var startup in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
            {
                if (!Directory.Exists(startup)) continue;
                foreach (var t in ExactTargets)
                {
                    var candidate = Path.Combine(startup, t);
                    if (File.Exists(candidate))
                        d.Add(new Detection
                        {
                            Category = "Loaders",
                            Title = "Loader in Startup folder: " + t,
                            Detail = "Will auto-run at logon.",
                            Evidence = candidate,
                            Severity = Severity.Critical
                        });
                }
            }
        }
        catch { }
        return d;
    }

    /// <summary>
    /// Prefetch is read from a fixed C:\Windows path; any error ends the scan and returns the
    /// records gathered so far.
    /// </summary>
    static List<Detection> ScanPrefetch()
    {
        var d = new List<Detection>();
        try
        {
            var prefetch = "C:\\Windows\\Prefetch";
            if (!Directory.Exists(prefetch)) return d;
            foreach (var t in ExactTargets)
            {
                var prefix = Path.GetFileNameWithoutExtension(t).ToUpperInvariant();
                // "loader.exe" gives the pattern "LOADER.EXE-*.pf"; the .zip target also gets an
                // ".EXE-*.pf" pattern. At most three records are reported per target.
                foreach (var pf in Directory.EnumerateFiles(prefetch, prefix + ".EXE-*.pf").Take(3).ToList())
                {
                    var fi = new FileInfo(pf);
                    d.Add(new Detection
                    {
                        Category = "Loaders",
                        Title = "Prefetch proves execution: " + t,
                        Detail = $"Windows Prefetch has a record for {t} (last write {fi.LastWriteTime:g}) — it RAN on this machine.",
                        Evidence = pf,
                        Severity = Severity.High
                    });
                }
            }
        }
        catch { }
        return d;
    }
}
